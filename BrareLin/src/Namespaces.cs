// Namespaces that using directives in the plug-in's files name; nothing is declared in them yet.
namespace BrareLin.Model { }
namespace BrareLin.Model.hydrostab { }
namespace BrareLin.Model.hydrostab.HullSlices { }
namespace BrareLin.Model.Entities { }
namespace BrareLin.Model.Entities.Tables { }
namespace BrareLin.Model.Repositories { }
namespace BrareLin.View.Views { }
namespace BrareLin.View.Model { }
namespace BrareLin.View.Helper { }
namespace BrareLin.Logic.Theme { }
namespace BrareLin.Logic.Interfaces { }
namespace BrareLin.Logic.Events { }
namespace BrareLin.Logic.Constants { }
namespace BrareLin.Logic.UI.Views { }
namespace BrareLin.Logic.UI.ViewModels { }
