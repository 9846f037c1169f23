/*
 * Per-attachment record of the chosen action and the names used for its files. For ID 42, index 3
 * and extension png, GetShortFileName gives 42_3.png and GetTempShortFileName gives copy_42_3.png.
 */
using System;

using F2MHelper;

namespace M2FHM
{
	public class HandleImageForRun
	{
		public string TempFolder { get; protected set; }

		public HandleAction WhatToDo { get; protected set; }

		protected long ID { get; set; }
		protected int Index { get; set; }

		public HandleImageForRun(string _TempFolder, HandleAction action, int _index, long _ID)
		{
			TempFolder = _TempFolder;
			WhatToDo = action;
			ID = _ID;
			Index = _index;
		}

		public string GetShortFileName(string ext)
		{
			return Utils.FormatString("{0}_{1}.{2}", ID.ToString(), Index.ToString(), ext);
		}

		public string GetTempShortFileName(string ext)
		{
			return Utils.FormatString("copy_{0}_{1}.{2}", ID.ToString(), Index.ToString(), ext);
		}
	}
}
