// Stand-in for Civil 3D's ProxyDllTemplate.tpl: the real one runs the subassembly's XAML in Subassembly Composer's
// runtime against Civil 3D's corridor; this one writes one line a call, naming what the subassembly filled in.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw() { WriteCall("Draw"); }

        public void GetLogicalNames() { WriteCall("GetLogicalNames"); }

        public void GetInputParameters() { WriteCall("GetInputParameters"); }

        public void GetOutputParameters() { WriteCall("GetOutputParameters"); }

        private static void WriteCall(string call)
        {
            Console.WriteLine(call + ": %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%.xaml, %Version_Proxy%");
        }
    }
}
