/*
 * Checks IndexHelper.PrepareIndexList, which according to these asserts refills the list with 0,
 * each multiple of the span below the maximum index, and finally the maximum index itself.
 */
using System.Collections.Generic;
using Xunit;

namespace SettService.Module.SysInit.Tests
{
    public class IndexHelperTests
    {
        [Fact]
        public void PrepareIndexListSplitsUpToMaxIndexInSpans()
        {
            // The stray 7 must be gone after the first call, and each later result carries nothing
            // from the call before it, so every call replaces the list's contents.
            var indexList = new List<int> { 7 };

            IndexHelper.PrepareIndexList(indexList, 0, 1000);
            Assert.Equal(new[] { 0 }, indexList);

            IndexHelper.PrepareIndexList(indexList, 999, 1000);
            Assert.Equal(new[] { 0, 999 }, indexList);

            // 3000 is both a multiple of the span and the maximum, yet it must appear only once;
            // 2500 below shows that a partial last span ends at the maximum.
            IndexHelper.PrepareIndexList(indexList, 3000, 1000);
            Assert.Equal(new[] { 0, 1000, 2000, 3000 }, indexList);

            IndexHelper.PrepareIndexList(indexList, 2500, 1000);
            Assert.Equal(new[] { 0, 1000, 2000, 2500 }, indexList);
        }
    }
}
