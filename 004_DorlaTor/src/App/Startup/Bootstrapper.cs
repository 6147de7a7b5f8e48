/*
 * Declares an empty Bootstrapper class that has no members or behavior.
 */
namespace App.Startup
{
    class Bootstrapper
    {
    }
}
