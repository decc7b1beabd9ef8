// The settings holder is declared as ZendeRix.Models.Sealed.PelbevanPref; the code names it PelbevanPref
// (with `using ZendeRix.Models;`), as ZendeRix itself does through its own global alias.
global using PelbevanPref = ZendeRix.Models.Sealed.PelbevanPref;
