/*
 * Event data carrying a drawer position, stored once at construction and read back through
 * KeyPosition.
 */
using System;
using System.ServiceModel;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.Opos
{
    [ServiceContract]
    public class DrawerEventArgs : EventArgs
    {
        private Int32 m_drawerPosition;

        public DrawerEventArgs(int drawerPosition)
        {
            this.m_drawerPosition = drawerPosition;
        }

        public int KeyPosition
        {
            get { return this.m_drawerPosition; }
        }
    }
}
