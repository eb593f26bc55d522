/*
 * Contract for types that define their properties against a supplied Filer.
 */
namespace MELMETIX.Delphi
{
    public interface IPersistent
    {
        void DefineProperties(Filer filer);
    }
}
