/*
 * Stand-in for the Windows Accessibility interop assembly, used by CaretContext's Linux build in
 * place of Mono's own Accessibility.dll, which declares IAccessible without [ComImport]. IAccessible
 * keeps its real IID and its real member order up to accFocus, the last member CaretContext calls,
 * so each vtable slot matches the native stand-in in stubs/oleacc.
 */
using System.Runtime.InteropServices;

namespace Accessibility {
  [ComImport, Guid("618736E0-3C3D-11CF-810C-00AA00389B71"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
  public interface IAccessible {
    object accParent { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    int accChildCount { get; }
    [return: MarshalAs(UnmanagedType.IDispatch)] object get_accChild(object varChild);
    string get_accName(object varChild);
    string get_accValue(object varChild);
    string get_accDescription(object varChild);
    object get_accRole(object varChild);
    object get_accState(object varChild);
    string get_accHelp(object varChild);
    int get_accHelpTopic(out string pszHelpFile, object varChild);
    string get_accKeyboardShortcut(object varChild);
    object accFocus { get; }
  }
}
