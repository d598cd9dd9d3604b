/*
 * Starts the autosampler interface's Initialize on a thread-pool task without awaiting it.
 */
using System.Threading.Tasks;

namespace AutosamplerControl {
    public class AppViewModel : ViewModelBase {
        public AppViewModel() => Task.Run(Interface.Initialize);
    }
}
