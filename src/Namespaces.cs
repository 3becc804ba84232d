// Namespaces that files of this project import, under which the admin model was generated before; the
// admin model lives in AppCompleteGeneric.
namespace Eco2SourceGenericX.Admin { }
namespace Eco3SourceGenericX.Admin { }
namespace AppCompleteGenericx { }
namespace MDriven.MDrivenServer.Model.AppComplete { }
namespace AppCompleteGeneric.Model { }
namespace AppCompleteGeneric.Logic { }
namespace AppCompleteGenericCore { }
namespace AppCompleteGeneric.EcoSpace { }
