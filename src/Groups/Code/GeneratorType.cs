/*
 * Kinds of code generator; only the Objects value is defined.
 */
namespace roustabout.Groups.Code
{
    public enum GeneratorType
    {
        Objects,
    }
}
