/*
 * Job start kinds; DeleteProcess sends "Manual" as plain text.
 */
namespace SOLMEZA.WebLib
{
    public enum StartType
    {
        Manual,
        Scheduled,
        Retry,
        Unknown,
        Other
    }
}
