/*
 * Carries a boolean flag and an unsigned starting value as plain settable properties.
 */
namespace Common.Models
{
    public class EncryptionKeyOptions
    {
        public bool modify { get; set; }
        public ulong start { get; set; }
    }
}
