/*
 * Declares FWUpdateThreadStarter, a public class with no members.
 */
namespace BriteRo.DirectShow
{
    public class FWUpdateThreadStarter
    {
    }
}
