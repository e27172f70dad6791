/*
 * A list of System.ComponentModel.Design.MenuCommand objects that also holds one owner object of
 * any type, stored and returned unchanged.
 */
using System.Collections.Generic;

namespace Ixnorel.VSMain
{
    class MenuCommandList : List<System.ComponentModel.Design.MenuCommand>
    {
        /// <summary>
        /// Null until Owner is set; nothing checks or uses it.
        /// </summary>
        private object _owner;
        public MenuCommandList()
        {
        }
        public object Owner
        {
            get
            {
                return _owner;
            }
            set
            {
                _owner = value;
            }
        }
    }
}
