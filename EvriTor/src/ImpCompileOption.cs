/*
 * Declares the processor targets and framework versions that a compile can select.
 */
using XmlSerializer;
using VSPrj;
using ProgElements;
using IxlaNo;
using VOC;
using System.CodeDom;
using TraceLog;
using EvriTor.Compiler;
using VPL;

namespace EvriTor
{
    public enum CPUVersion
    {
        AnyCPU,
        x86,
        x64
    }
    public enum FrameworkVersion
    {
        /// <summary>
        /// The explicit minus one keeps Net2_0 at zero and Net4_0 at one.
        /// </summary>
        Unknown = -1,
        Net2_0,
        Net4_0
    }

}
