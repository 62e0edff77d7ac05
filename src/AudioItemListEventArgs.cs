/*
 * Event arguments carrying one settable request string in SimplSharp string form.
 */
using System;
using Crestron.SimplSharp;

/* AudioItemList event arguments */

namespace ValraRix
{
	public class AudioItemListEventArgs: EventArgs
	{
		public SimplSharpString Request { get; set; }
	}
}
