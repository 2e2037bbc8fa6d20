// The namespaces that the validators import; their types live in Weltetia.Licensing.Validator.
namespace Weltetia.Licensing.Validator.Core { }
namespace Weltetia.Licensing.Validator.Core.License { }
