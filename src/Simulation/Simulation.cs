/*
 * Declares an empty internal class with no members in this namespace.
 */
namespace Advanced.Simulation
{
    class Simulation
    {
    }
}
