/*
 * Provides a constant greeting string through a read-only static property.
 */
namespace Lib
{
    public static class Greeting
    {
        public static string Text => "Hello";
    }
}
