/*
 * Declares an internal class whose static Main has an empty body.
 */
namespace Shared
{
    class RegistryBot
    {
        static void Main()
        {
       
        }
    }
}
