// 替身：T2 通讯 SDK（SettService.Net.T2），功能调用交给 T2 上下文持有的清算后台替身（SettBackEnd）。
using System.Collections.Generic;
using SettService.Flow;

namespace SettService.Net.T2
{
    /// <summary>
    /// T2 上下文：持有应答调用的清算后台
    /// </summary>
    public interface IT2Context
    {
        SettBackEnd BackEnd { get; }
    }

    public class T2Context : IT2Context
    {
        public T2Context(SettBackEnd backEnd)
        {
            BackEnd = backEnd;
        }

        public SettBackEnd BackEnd { get; private set; }
    }

    /// <summary>
    /// T2 功能调用公共信息
    /// </summary>
    public interface IT2FunctionPubInfo
    {
    }

    public class T2FunctionPubInfo : IT2FunctionPubInfo
    {
    }

    /// <summary>
    /// ESB 消息中的一个标签
    /// </summary>
    public class EsbTag
    {
        public int Value { get; private set; }

        public void SetInt(int value)
        {
            Value = value;
        }

        public void SetInt(int value, int index)
        {
            Value = value;
        }
    }

    /// <summary>
    /// 发送的 ESB 消息（标签 46：目标清算节点）
    /// </summary>
    public class EsbMessage
    {
        readonly Dictionary<int, EsbTag> tags = new Dictionary<int, EsbTag>();

        public EsbTag GetTag(int tagId)
        {
            if (!tags.TryGetValue(tagId, out EsbTag tag))
            {
                tag = new EsbTag();
                tags.Add(tagId, tag);
            }
            return tag;
        }
    }

    /// <summary>
    /// 结果集解包器；取不存在的字段得到空串
    /// </summary>
    public interface IUnPacker
    {
        bool IsEOF { get; }
        int GetRowCount();
        void Next();
        string GetStr(string name);
        int GetInt(string name);
        char GetChar(string name);
    }

    public class UnPacker : IUnPacker
    {
        readonly IReadOnlyList<IReadOnlyDictionary<string, string>> rows;
        int current;

        public UnPacker(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
        {
            this.rows = rows;
        }

        public bool IsEOF
        {
            get { return current >= rows.Count; }
        }

        public int GetRowCount()
        {
            return rows.Count;
        }

        public void Next()
        {
            current++;
        }

        public string GetStr(string name)
        {
            return !IsEOF && rows[current].TryGetValue(name, out string value) && value != null ? value : string.Empty;
        }

        public int GetInt(string name)
        {
            return int.TryParse(GetStr(name), out int value) ? value : 0;
        }

        public char GetChar(string name)
        {
            string value = GetStr(name);
            return value.Length > 0 ? value[0] : '\0';
        }
    }

    /// <summary>
    /// T2 功能基类：Execute 把调用交给清算后台，由其填写返回码、错误信息与应答
    /// </summary>
    public abstract class T2FuncBase
    {
        EsbMessage sendEsb;

        public IFlowInfo Owner { get; set; }
        public string FlowId { get; set; }
        public string SubFlowId { get; set; }
        public int TimeOut { get; set; }
        public bool IsShowErrorLog { get; set; } = true;

        public int ReturnCode { get; internal set; }
        public string ErrorInfo { get; internal set; } = string.Empty;
        public string ErrorPathInfo { get; internal set; } = string.Empty;
        public IUnPacker RecvUnpacker { get; internal set; }

        public EsbMessage GetSendESB(IT2Context t2Context)
        {
            if (sendEsb == null)
            {
                sendEsb = new EsbMessage();
            }
            return sendEsb;
        }

        public void Execute(IT2Context t2Context, IT2FunctionPubInfo pubInfo)
        {
            t2Context.BackEnd.Execute(this);
        }
    }

    /// <summary>
    /// 带请求与应答类型的 T2 功能
    /// </summary>
    public abstract class T2Func<TRequest, TResponse> : T2FuncBase where TRequest : new()
    {
        public TRequest Request { get; } = new TRequest();
        public TResponse Response { get; internal set; }
        public List<TResponse> ResponseCollection { get; } = new List<TResponse>();
    }
}
