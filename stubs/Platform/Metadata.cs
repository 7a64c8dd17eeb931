// Stand-in for the host platform's form metadata: forms, entities and fields as the host part
// describes them.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    /// <summary>
    /// 表单元数据
    /// </summary>
    public class FormMetadata
    {
        public FormMetadata(BusinessInfo businessInfo, string subSystemId = null)
        {
            BusinessInfo = businessInfo;
            SubSystemId = subSystemId;
        }

        public string Id
        {
            get { return BusinessInfo.GetForm().Id; }
        }

        public string SubSystemId { get; }

        public BusinessInfo BusinessInfo { get; }
    }

    /// <summary>
    /// 业务信息：表单及其实体，第一个实体为单据头
    /// </summary>
    public class BusinessInfo
    {
        private readonly Form _form;

        private readonly List<Entity> _entitys;

        public BusinessInfo(Form form, params Entity[] entitys)
        {
            _form = form;
            _entitys = entitys.ToList();
        }

        public Field BillNoField { get; set; }

        public Field MainOrgField { get; set; }

        public EntityTable RootTable
        {
            get { return new EntityTable(_entitys[0]); }
        }

        public Form GetForm()
        {
            return _form;
        }

        public Field GetBillNoField()
        {
            return BillNoField;
        }

        public Entity GetEntity(string key)
        {
            return _entitys.FirstOrDefault(entity => entity.Key == key);
        }

        public Field GetField(string key)
        {
            return _entitys.SelectMany(entity => entity.Fields).FirstOrDefault(field => field.Key == key);
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            // In this stub the type holds only the form id and no property definitions, whereas
            // the platform returns the form's data type with its properties.
            return new DynamicObjectType(_form.Id);
        }
    }

    /// <summary>
    /// 实体对应的数据表
    /// </summary>
    public class EntityTable
    {
        public EntityTable(Entity entity)
        {
            Entity = entity;
        }

        public Entity Entity { get; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; set; }

        public LocaleValue Name { get; set; }

        public string PkFieldName { get; set; }

        public string FormIdFieldName { get; set; }

        public LinkSet LinkSet { get; } = new LinkSet();
    }

    public class LinkSet
    {
        public List<LinkEntity> LinkEntitys { get; } = new List<LinkEntity>();
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; set; }

        public string TableName { get; set; }

        public string EntryPkFieldName { get; set; }

        public List<Field> Fields { get; } = new List<Field>();
    }

    /// <summary>
    /// 关联实体：关联表挂在ParentEntityKey所指的实体下
    /// </summary>
    public class LinkEntity : Entity
    {
        public string ParentEntityKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }

        public string FieldName { get; set; }

        public string TableName { get; set; }
    }

    /// <summary>
    /// 基础资料字段，LookUpObject指明引用的表单
    /// </summary>
    public class BaseDataField : Field
    {
        public LookUpObject LookUpObject { get; set; }
    }

    public class LookUpObject
    {
        public string FormId { get; set; }
    }
}
