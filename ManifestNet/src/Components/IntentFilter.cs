/*
 * An intent filter's priority with its action and category names; both lists start empty.
 */
using System.Collections.Generic;

namespace ManifestNet.Components
{
	public class IntentFilter
	{
		public int Priority;
		public List<string> Acts = new List<string>();
		public List<string> Cats = new List<string>();

		public IntentFilter(int priority)
		{
			Priority = priority;
		}
	}
}
