/*
 * Defines three ordered levels with explicit integer values 0 to 2.
 */
namespace App.Security
{
    internal enum Level
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
