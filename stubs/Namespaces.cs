// Stand-in for the host platform: namespaces that the project's using directives name but from which
// the stand-in needs no type (yet). Each holds one internal, empty marker so that the namespace exists.
namespace Kingdee.BOS.ServiceFacade.KDServiceFx.Security { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Orm { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.DataEntity { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Operation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.ServiceFacade.KDServiceEntity.Operation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.ServiceHelper.DbUpdate { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.ServiceHelper.Org { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.StandardLibrary.ObjectToEntityMapping { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Metadata.EntityElement.Operation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Abstraction { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Metadata.EntityElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Config.YunZhiJia { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Orm.Metadata.DataEntity { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.SqlBuilder { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Permission.Args { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.App { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.App.Core { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Account { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Base.BillStatus { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Dependency { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Permission { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Configuration { internal static class NamespaceMarker { } }
