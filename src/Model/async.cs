/*
 * Memberless class; the @ prefix lets async stand as its name.
 */
namespace ObriNor.Model
{
    class @async
    {
    }
}
