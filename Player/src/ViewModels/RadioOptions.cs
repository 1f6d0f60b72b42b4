/*
 * Enum with two choices: MultiFile and SingleFile.
 */
namespace Player.ViewModels
{
    public enum RadioOptions
    {
        MultiFile,
        SingleFile
    }
}
