/*
 * Groups property pointer lists under integer keys and answers whether any stored pointer refers
 * to the same property as a given value.
 */
using System.Collections.Generic;
using MathExp;
using VPL;

namespace EvriTor
{
    class SourceValueDictionary : Dictionary<int, PropertyPointerList>
    {
        public SourceValueDictionary():base()
        { 
        }
        /// <summary>
        /// Scans every list under every key and stops at the first pointer whose IsSameProperty
        /// reports a match. An empty dictionary returns false.
        /// </summary>
        public bool ValueExists(ISourceValuePointer sv)
        {
            foreach (KeyValuePair<int, PropertyPointerList> kv in this)
            {
                foreach (ISourceValuePointer v in kv.Value)
                {
                    if (v.IsSameProperty(sv))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
