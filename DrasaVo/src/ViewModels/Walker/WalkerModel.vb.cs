/*
 * Plain settable holder of header, detail and image text, with no logic.
 */
namespace DrasaVo.ViewModels.Walker
{
    public class WalkerModel
    {
        public string Header { get; set; }
        public string HeaderWordsChangeFontAndColor { get; set; }
        public string Detail { get; set; }
        public string Image { get; set; }
    }
}
