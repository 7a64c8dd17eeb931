// Stand-in for the host platform: namespaces that src names only in using lines. They hold no
// types, so src compiles this file too (a referenced assembly carries no empty namespace).
namespace Kingdee.BOS.App.Core.Configuration { }
namespace Kingdee.BOS.App.Core.OperationFlow.BusinessOpSrv { }
namespace Kingdee.BOS.BusinessEntity.BusinessRule.ControlRule { }
namespace Kingdee.BOS.Cache { }
namespace Kingdee.BOS.ClearAndInitData.Business { }
namespace Kingdee.BOS.ClearAndInitData.Metadata { }
namespace Kingdee.BOS.Contracts.BusinessCommon { }
namespace Kingdee.BOS.Contracts.Exceptions { }
namespace Kingdee.BOS.Contracts.Log { }
namespace Kingdee.BOS.Core.DynamicForm { }
namespace Kingdee.BOS.Core.Metadata.ElementSubClass { }
namespace Kingdee.BOS.Core.Resource { }
namespace Kingdee.BOS.JSON { }
namespace Kingdee.BOS.ServiceHelper { }
