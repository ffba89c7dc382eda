/*
 * Dual display test double with the MockDevice lifecycle. Both SetContent and GetContent throw
 * NotImplementedException.
 */
using System;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockDualDisplay : MockDevice, IDualDisplay
  	{
    	public void SetContent(string content)
        {
            throw new NotImplementedException();
        }

  		public string GetContent()
        {
            throw new NotImplementedException();
        }
	}
}
