/*
 * Declares an empty class with no members or patches.
 */
namespace GalveNor
{
    class ParticleMist_Patch
    {
    }
}
