// The namespaces the pages name in their usings (PanelAskCopy, PanelCopyConfirm, PanelDVConfirm,
// ...); none of their types is used.
namespace Settings
{
}

namespace FKEncryption
{
}
