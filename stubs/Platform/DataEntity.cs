// Stand-in for the host platform's dynamic data objects: plan and rule objects keep their
// properties by name.
using System.Collections.Generic;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>
    /// 动态实体类型，以表单标识区分
    /// </summary>
    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// 动态实体：按属性名存取值，没有的属性为null
    /// </summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public DynamicObject(DynamicObjectType dynamicObjectType)
        {
            DynamicObjectType = dynamicObjectType;
        }

        public DynamicObjectType DynamicObjectType { get; }

        public object this[string propertyName]
        {
            get { return _values.TryGetValue(propertyName, out object value) ? value : null; }
            set { _values[propertyName] = value; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
    }
}
