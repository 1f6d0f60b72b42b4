/*
 * MULTIPLE_LOGINS is 1, and OTHER follows implicitly as 2.
 */
namespace Common
{
    public enum PROMPT
    {
        MULTIPLE_LOGINS=1,
        OTHER
    }
}
