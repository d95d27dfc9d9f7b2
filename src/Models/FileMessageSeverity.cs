/*
 * Severity levels for file messages: information, warning or error.
 */
namespace LanmeLor.Models
{
    public enum FileMessageSeverity { Info, Warning, Error }
}
