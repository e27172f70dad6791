/*
 * Declares the kinds of compile output and whether resources are embedded in or linked to the
 * build.
 */
using XmlUtility;
using VSPrj;
using ProgElements;
using IxlaNo;
using VOC;
using System.CodeDom;
using TraceLog;
using VPL;

namespace EvriTor
{
    enum EnumCompileTarget { None, FormExe, ConsoleExe, WpfExe, Dll }
    public enum EnumResourceBuildType 
    { 
        Embed, Link 
    }
}
