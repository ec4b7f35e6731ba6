// 替身：结算服务平台 JSON 组件（SettService.Serialization），交由 System.Text.Json 完成。
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SettService.Serialization
{
    /// <summary>
    /// JSON 值（对象、数组或简单值）；取不存在的属性得到空值
    /// </summary>
    public interface IJsonObject
    {
        IJsonObject this[string name] { get; }
        bool IsObject { get; }
        IEnumerable<string> GetAllPropertyNames();
        int ToInt32();
    }

    /// <summary>
    /// JSON 对象构造器
    /// </summary>
    public interface IJsonBuilder : IJsonObject
    {
        int PropertyCount { get; }
        void AddValue(string name, object value);
    }

    /// <summary>
    /// JSON 上下文
    /// </summary>
    public interface IJsonContext
    {
        string Serialize(object value);
        T Deserialize<T>(string json);
        IJsonObject DeserializeObject(string json);
        IJsonBuilder CreateJsonBuilder();
    }

    /// <summary>
    /// System.Text.Json 实现的 JSON 上下文
    /// </summary>
    public class JsonContext : IJsonContext
    {
        public string Serialize(object value)
        {
            return JsonSerializer.Serialize(value);
        }

        public T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        public IJsonObject DeserializeObject(string json)
        {
            return new JsonValueObject(JsonNode.Parse(json));
        }

        public IJsonBuilder CreateJsonBuilder()
        {
            return new JsonValueObject(new JsonObject());
        }
    }

    /// <summary>
    /// 包装一个 JsonNode（null 即空值）
    /// </summary>
    class JsonValueObject : IJsonBuilder
    {
        readonly JsonNode node;

        public JsonValueObject(JsonNode node)
        {
            this.node = node;
        }

        public IJsonObject this[string name]
        {
            get { return new JsonValueObject(IsObject ? node[name] : null); }
        }

        public bool IsObject
        {
            get { return node is JsonObject; }
        }

        public int PropertyCount
        {
            get { return IsObject ? node.AsObject().Count : 0; }
        }

        public IEnumerable<string> GetAllPropertyNames()
        {
            return IsObject ? node.AsObject().Select(p => p.Key).ToList() : new List<string>();
        }

        public int ToInt32()
        {
            return node == null ? 0 : node.GetValue<int>();
        }

        public void AddValue(string name, object value)
        {
            node.AsObject()[name] = value is JsonValueObject json ? json.node?.DeepClone() : JsonSerializer.SerializeToNode(value);
        }

        public override string ToString()
        {
            return node == null ? string.Empty : node.ToJsonString();
        }
    }
}
