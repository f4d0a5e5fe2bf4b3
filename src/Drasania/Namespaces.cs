// Namespaces that first-commit files import (Extensions, GameSystem, PopupSystem) without using
// any type of theirs; declared so the imports resolve.
namespace Drasania.Utility { }
namespace Drasania.Net.Collections { }
namespace Drasania.Radio { }
namespace Drasania.Serialization { }
