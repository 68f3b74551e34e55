/*
 * Lists auto export formats; each is a distinct bit, Disabled zero.
 */
namespace Desktop.Classes
{
    public enum AutoExportOptions
    {
        Disabled,
        CSV=1,
        XML=2,
        XLS=4,
    }
}
