using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ModestRCustomControls
{
	/// <summary>
	/// Tree node shown without a checkbox inside a HidableCheckBoxTreeView (type and root nodes):
	/// the user cannot check it; code may still set Checked.
	/// </summary>
	public class TreeNodeWithoutCheckBox : TreeNode
	{
		public TreeNodeWithoutCheckBox(string text) : base(text)
		{
		}
	}

	/// <summary>
	/// TreeView with CheckBoxes in which the TreeNodeWithoutCheckBox nodes hide their checkbox.
	/// On Windows the native state image of those nodes is removed; where the native call does
	/// not exist (Mono) the box stays drawn, but the user can neither check nor uncheck it.
	/// </summary>
	public class HidableCheckBoxTreeView : TreeView
	{
		private const int TVIF_STATE = 0x8;
		private const int TVIS_STATEIMAGEMASK = 0xF000;
		private const int TV_FIRST = 0x1100;
		private const int TVM_SETITEM = TV_FIRST + 63;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct TVITEM
		{
			public int mask;
			public IntPtr hItem;
			public int state;
			public int stateMask;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string lpszText;
			public int cchTextMax;
			public int iImage;
			public int iSelectedImage;
			public int cChildren;
			public IntPtr lParam;
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref TVITEM lParam);

		private static readonly bool nativeTree = Environment.OSVersion.Platform == PlatformID.Win32NT && Type.GetType("Mono.Runtime") == null;

		private void HideCheckBox(TreeNode node)
		{
			if (!nativeTree || !IsHandleCreated || node.Handle == IntPtr.Zero) return;
			try
			{
				TVITEM tvi = new TVITEM { hItem = node.Handle, mask = TVIF_STATE, stateMask = TVIS_STATEIMAGEMASK, state = 0 };
				SendMessage(Handle, TVM_SETITEM, IntPtr.Zero, ref tvi);
			}
			catch (Exception) { }
		}

		private void HideAll(TreeNodeCollection nodes)
		{
			foreach (TreeNode n in nodes)
			{
				if (n is TreeNodeWithoutCheckBox) HideCheckBox(n);
				HideAll(n.Nodes);
			}
		}

		protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
		{
			if (e.Node is TreeNodeWithoutCheckBox && e.Action != TreeViewAction.Unknown)
				e.Cancel = true;
			base.OnBeforeCheck(e);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			HideAll(Nodes);
		}

		protected override void OnAfterExpand(TreeViewEventArgs e)
		{
			base.OnAfterExpand(e);
			HideAll(e.Node.Nodes);
		}

		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			// 0x110B = TVM_SELECTITEM ... 0x1132 = TVM_INSERTITEMW: after an insert, hide boxes of new nodes
			if (nativeTree && (m.Msg == 0x1100 || m.Msg == 0x1132))
				BeginInvokeHide();
		}

		private bool hidePending;
		private void BeginInvokeHide()
		{
			if (hidePending || !IsHandleCreated) return;
			hidePending = true;
			BeginInvoke((MethodInvoker)delegate { hidePending = false; HideAll(Nodes); });
		}
	}
}
