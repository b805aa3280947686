// SKELETON (issue 11): compile-only placeholders, replaced by the real members.
namespace Selrivio;

public partial class MainWindow
{
    void RunSettingsDump(string dumpArg, int page, string path) { }
    void RunResolutionDump(string path) { }
    void RunVdTest() { }
    void RunMainDump(string path) { }
    void RunCableDump(bool armed, string path) { }
    void RunGlassesDump(Glasses3DCheckPopup.ArmedVariant variant, string path) { }
    void RunRemoteDump(string path) { }
    void RunRemotePairsDump(string[] paths) { }
    void RunUpdateDump(string path) { }
    void RunVddDump(string dir) { }
    void RunLoginDump(bool signout, string path) { }
    void RunEulaDump(string path) { }
    void PressCompactTestClick() { }
    void AutoStartPressClick() { }
    void RunVddPopupDump(bool failVariant, bool updateVariant, string path) => RunVddPopupDump(path, updateVariant, failVariant);
}
