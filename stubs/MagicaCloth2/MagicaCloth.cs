// Stand-in for MagicaCloth2 (a cloth physics asset that can't be had here): only the namespace is imported, so one empty type.
namespace MagicaCloth2
{
    public class MagicaCloth
    {
    }
}
