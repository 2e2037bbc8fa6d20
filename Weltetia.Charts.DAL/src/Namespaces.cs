// The namespaces that the DAL imports and that hold no types of their own.
namespace Weltetia.Charts.DAL.Constants { }
namespace Weltetia.Common.Extensions { }
namespace Weltetia.Common.Utils.Logger { }
namespace Weltetia.Logs.Services { }
