/*
 * Holds one shared prompt string, exposed as a static read-only property that returns the same
 * literal on each read.
 */
namespace DALNELIO.COM.Universal
{
    public static class Constants
    {
        public static string InputNameText => "Enter name:";
    }
}
