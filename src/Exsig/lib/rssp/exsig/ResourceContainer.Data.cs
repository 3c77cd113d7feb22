// Placeholders: the real fonts and trust list are not shipped. All six fonts are one blank TrueType
// font with no visible glyph, and certStore is a PKCS#12 that holds no certificate (password
// "password", as Utils.GetCertList opens it). Callers add their trust anchors with Utils.AddTrustStore.
namespace Exsig.lib.rssp.exsig
{
    #region Resource container data
    public partial class ResourceContainer
    {
        private const string B64_BlankFont = "AAEAAAAKAIAAAwAgT1MvMkEXQNsAAAEoAAAAYGNtYXAADABzAAABkAAAADRnbHlmAAAAAAAAAcwAAAABaGVhZC2e9NwAAACsAAAANmhoZWEDIgEvAAAA5AAAACRobXR4Au4AAAAAAYgAAAAIbG9jYQAAAAAAAAHEAAAABm1heHAAAwACAAABCAAAACBuYW1lKx4ttQAAAdAAAABacG9zdAAHAAAAAAIsAAAAJgABAAAAAQAAZaPTCl8PPPUAAwPoAAAAAOdEWf4AAAAA50RZ/gAAAAAAAAAAAAAAAwACAAAAAAAAAAEAAAMg/zgAAAH0AAAAAAAAAAEAAAAAAAAAAAAAAAAAAAACAAEAAAACAAAAAAAAAAAAAgAAAAAAAAAAAAAAAAAAAAAAAwF3AZAABQAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAAAAAAAAAAPz8/PwAAACAAIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgAAAB9AAAAPoAAAAAAAIAAAADAAAAFAADAAEAAAAUAAQAIAAAAAQABAABAAAAIP//AAAAIP///+EAAQAAAAAAAAAAAAAAAAAAAAAAAAAEADYAAQAAAAAAAQAFAAAAAQAAAAAAAgAHAAUAAwABBAkAAQAKAAwAAwABBAkAAgAOABZCbGFua1JlZ3VsYXIAQgBsAGEAbgBrAFIAZQBnAHUAbABhAHIAAAACAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAIAAAADAAA=";

        private const string B64_D_Arial = B64_BlankFont;
        private const string B64_D_Times = B64_BlankFont;
        private const string B64_D_Georgia = B64_BlankFont;
        private const string B64_D_Tahoma = B64_BlankFont;
        private const string B64_D_Verdana = B64_BlankFont;
        private const string B64_S_Scripture = B64_BlankFont;

        private const string B64_certStore = "MIG3AgEDMHUGCSqGSIb3DQEHAaBoBGYwZDBPBgkqhkiG9w0BBwagQjBAAgEAMDsGCSqGSIb3DQEHATAkBgoqhkiG9w0BDAEDMBYEEB0DCPz0X46LZyMNNbTQxLACAgfQgAhaFxOJk0BYrjARBgkqhkiG9w0BBwGgBAQCMAAwOzAfMAcGBSsOAwIaBBS/BdiGSb0k8G+WU4ZqdMkpJFfddgQUEULtAtYO6n3kUL/51p0gHIZN0oMCAgfQ";
    }
    #endregion
}
