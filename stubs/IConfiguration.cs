// Stand-in for the simulator's ConfigurationManager library (not in this repository):
// the interface of everything that is saved to and loaded from a text archive.

using System.IO;

namespace ConfigurationManager
{
    public interface IConfiguration
    {
        void SaveConfiguration(TextWriter streamWriter);

        void LoadConfiguration(TextReader streamReader);
    }
}
