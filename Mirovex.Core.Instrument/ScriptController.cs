using System.Collections.Generic;

namespace Mirovex.Core.Script
{
    public class ScriptController
    {
        private readonly List<string> _references = new List<string>();

        /// <summary>
        /// Keeps an assembly path as a reference for the scripts this controller compiles.
        /// </summary>
        public void AddHeader(string assemblyPath)
        {
            if (!_references.Contains(assemblyPath))
            {
                _references.Add(assemblyPath);
            }
        }
    }
}
