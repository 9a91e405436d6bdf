using System.Threading.Tasks;

namespace roustabout {
    /// <summary>
    /// Base of every verb; Program awaits Run and returns its value as the exit code.
    /// </summary>
    public abstract class Command {
        public abstract Task<int> Run();
    }
}
