// Stand-in for Civil 3D's part: it loads the subassembly's dll that a tool catalog names, creates the class
// as Civil 3D's reflection does, calls what Civil 3D calls when the subassembly is added, then Draw, as a corridor rebuild does.
using System;
using System.Reflection;

namespace Civil3D
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly subassemblyDll = Assembly.LoadFrom(args[0]);
            Type subassemblyType = subassemblyDll.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(subassemblyType, true);
            foreach (string methodName in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            {
                subassemblyType.GetMethod(methodName).Invoke(subassembly, null);
            }
        }
    }
}
