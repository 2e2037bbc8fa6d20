// Namespaces that 002's files import and that no type of the product defines.
namespace Weltetia.Common.Structs.Enumerations { }
namespace Weltetia.Common.Structs.Parameters { }
namespace Weltetia.Common.Structs.Classes { }
namespace Weltetia.Common.Structs.Structures { }
namespace Weltetia.Localization.Enumerations { }
namespace Weltetia.Localization.HelperClasses { }
namespace Weltetia.Charts.Logs.Enumerations { }
namespace Weltetia.Charts.Logs.HelperClasses { }
namespace Weltetia.Charts.Business.Builders { }
namespace Weltetia.Common.Enums { }
namespace Weltetia.Charts.Business.Extensions { }
namespace Weltetia.Charts.DAL.SourceObjects { }
namespace Weltetia.Data.SharePoint.SharePointExceptions { }
namespace Microsoft.BusinessData.Infrastructure.SecureStore { }
namespace Microsoft.BusinessData.MetadataModel.Collections { }
