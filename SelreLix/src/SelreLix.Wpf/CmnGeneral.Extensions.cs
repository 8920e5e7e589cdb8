// The login and excluded-forms dialogs import CmnGeneral.Extensions but use none of its types; only
// these WPF files import it, so the namespace is declared here for them.
namespace CmnGeneral.Extensions
{
}
