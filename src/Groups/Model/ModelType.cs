/*
 * Three model kinds with implicit values 0, 1 and 2.
 */
namespace roustabout.Groups.Model
{
    public enum ModelType
    {
        Object,
        Prop,
        Context
    }
}
