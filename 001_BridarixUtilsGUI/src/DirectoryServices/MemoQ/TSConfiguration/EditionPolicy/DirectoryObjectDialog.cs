/*
 * Shows the Windows directory object picker as a WinForms common dialog and turns what the user
 * picks into managed objects. Callers set up scopes with AddScope, can set MultiSelect and
 * TargetComputer, and then call ShowDialog. RunDialog packs the scopes and a request for the
 * objectSID attribute into native init structures, initializes the picker, shows it, and reads the
 * returned selection list out of global memory. Each picked entry becomes a
 * DirectoryObjectSelection with its fetched attributes, scope and SID. ObjSel holds the native
 * layouts, and MarshalUtils copies their arrays to and from unmanaged memory.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// Built on CommonDialog, so ShowDialog calls RunDialog and reports OK only when it returns
	/// true.
	/// </summary>
	public class DirectoryObjectDialog : CommonDialog
	{
		/// <summary>
		/// Null until a run returns true. Each successful run replaces the list rather than
		/// appending to it, and Reset clears it.
		/// </summary>
		public List<DirectoryObjectSelection> Selections { get; private set; }
		public bool MultiSelect { get; set; }
		public string TargetComputer { get; set; }

		/// <summary>
		/// PreInitCallback runs before the picker is initialized and PostInitCallback runs after.
		/// Both get the same init object that RunDialog uses, and setting Cancel in either one
		/// makes the run return false without showing the picker.
		/// </summary>
		public event EventHandler<DirectoryObjectDialogInitEventArgs> PreInitCallback;
		public event EventHandler<DirectoryObjectDialogInitEventArgs> PostInitCallback;

		/// <summary>
		/// Holds one entry per AddScope call, in call order; RunDialog hands the whole list to the
		/// picker.
		/// </summary>
		public List<ObjSel.DSOP_SCOPE_INIT_INFO> UnderlyingScopeObjects { get; private set; }

		public DirectoryObjectDialog()
		{
			Reset();
		}

		public override void Reset()
		{
			Selections = null;
			MultiSelect = false;
			TargetComputer = null;

			// A fresh empty list, so scopes from an earlier setup are dropped and must be added
			// again before the next ShowDialog.
			UnderlyingScopeObjects = new List<ObjSel.DSOP_SCOPE_INIT_INFO>();
		}

		/// <summary>
		/// Builds one native scope description and appends it. Every scope gets the default user,
		/// group and computer filters and the downlevel builtin path flag, and the boolean
		/// arguments widen which object kinds the scope offers. Example:
		/// AddScope(DirectoryScope.Domain, users: true, starting: true) sets both joined-domain
		/// type bits, adds the starting-scope flag, and puts the user filter into both the
		/// downlevel and the uplevel sets.
		/// </summary>
		public void AddScope(DirectoryScope scope, bool users = false, bool groups = false, bool excludeBuiltinGroups = false, bool computers = false, bool wellknown = false, bool starting = false)
		{
			var info = new ObjSel.DSOP_SCOPE_INIT_INFO();
			// The size field is taken from the marshaled layout so the native side receives the
			// struct's real size instead of zero.
			info.cbSize = (uint)Marshal.SizeOf(info);
			info.flScope =
				ObjSel.DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH |
				ObjSel.DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS |
				ObjSel.DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS |
				ObjSel.DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_COMPUTERS;

			if (starting) info.flScope |= ObjSel.DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_STARTING_SCOPE;

			switch (scope)
			{
				case DirectoryScope.Computer:
					info.flType = ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_TARGET_COMPUTER;
					break;
				case DirectoryScope.Workgroup:
					info.flType = ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_WORKGROUP;
					break;
				case DirectoryScope.Domain:
					// A joined domain can be either kind, so both type bits are set here;
					// DirectoryObjectSelection later maps either reported type back to Domain.
					info.flType = ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN | ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN;
					break;
				case DirectoryScope.Enterprise:
					info.flType = ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN;
					break;
				default:
					// Thrown before anything is added, so an unsupported scope leaves
					// UnderlyingScopeObjects unchanged.
					throw new ArgumentOutOfRangeException("scope");
			}

			if (users)
			{
				info.FilterFlags.flDownlevel |= ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_USERS;
				info.FilterFlags.Uplevel.flBothModes |= ObjSel.DSOP_FILTER.DSOP_FILTER_USERS;
			}

			if (groups)
			{
				info.FilterFlags.flDownlevel |=
					ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS |
					ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS;

				info.FilterFlags.Uplevel.flBothModes |=
					ObjSel.DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_DL |
					ObjSel.DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_SE |
					ObjSel.DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_DL |
					ObjSel.DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_SE |
					ObjSel.DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_DL |
					ObjSel.DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE;

				// Only consulted when groups is true. It adds either the downlevel exclude bit or
				// the uplevel builtin-groups filter, never both.
				if (excludeBuiltinGroups)
					info.FilterFlags.flDownlevel |= ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_EXCLUDE_BUILTIN_GROUPS;
				else info.FilterFlags.Uplevel.flBothModes |= ObjSel.DSOP_FILTER.DSOP_FILTER_BUILTIN_GROUPS;
			}

			if (computers)
			{
				info.FilterFlags.flDownlevel |= ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_COMPUTERS;
				info.FilterFlags.Uplevel.flBothModes |= ObjSel.DSOP_FILTER.DSOP_FILTER_COMPUTERS;
			}

			if (wellknown)
			{
				info.FilterFlags.flDownlevel |= ObjSel.DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS;
				info.FilterFlags.Uplevel.flBothModes |= ObjSel.DSOP_FILTER.DSOP_FILTER_WELL_KNOWN_PRINCIPALS;
			}

			// The struct is copied into the list, so later changes to info would not reach the
			// stored entry.
			UnderlyingScopeObjects.Add(info);
		}

		protected override bool RunDialog(IntPtr hwndOwner)
		{
			// A new picker is created on every run, so the init data below is always applied to a
			// fresh instance.
			var dialog = (ObjSel.IDsObjectPicker)new ObjSel.DsObjectPicker();
			// Assigning aDsScopeInfos and apwzAttributeNames through the wrapper's properties
			// copies them into unmanaged memory and fills the matching pointer and count fields in
			// Struct. That memory is released by the wrapper's finalizer, and info is still read
			// when the selections are built.
			var info = new ObjSel._DSOP_INIT_INFO
			{
				Struct = new ObjSel.DSOP_INIT_INFO
				{
					cbSize = (uint)Marshal.SizeOf(typeof(ObjSel.DSOP_INIT_INFO)),
					pwzTargetComputer = TargetComputer,
					flOptions = MultiSelect ? ObjSel.DSOP_FLAG.DSOP_FLAG_MULTISELECT : 0
				},
				aDsScopeInfos = UnderlyingScopeObjects.ToArray(),
				apwzAttributeNames = new[] { "objectSID" },
			};

			if (PreInitCallback != null)
			{
				var e = new DirectoryObjectDialogInitEventArgs { UnderlyingObject = info };
				PreInitCallback(this, e);
				// Returning here skips Initialize entirely, so a cancelled pre-init leaves the
				// picker untouched.
				if (e.Cancel) return false;
			}

			// Passed by ref so the picker reads the struct in place, using the pointers the
			// wrapper set up.
			dialog.Initialize(ref info.Struct);

			if (PostInitCallback != null)
			{
				var e = new DirectoryObjectDialogInitEventArgs { UnderlyingObject = info };
				PostInitCallback(this, e);
				if (e.Cancel) return false;
			}

			// Null data means the user closed the picker without choosing anything, and the run is
			// reported as cancelled.
			var data = dialog.InvokeDialog(hwndOwner);
			if (data == null) return false;

			// Asks for the selection list in its registered clipboard format, as the whole content
			// (lindex -1), in a global memory handle.
			var format = new ObjIdl.FORMATETC
			{
				cfFormat = (short)DataFormats.GetFormat(ObjSel.CFSTR_DSOP_DS_SELECTION_LIST).Id,
				dwAspect = ObjIdl.DVASPECT.DVASPECT_CONTENT,
				lindex = -1,
				tymed = ObjIdl.TYMED.TYMED_HGLOBAL,
			};

			ObjIdl.STGMEDIUM medium;
			data.GetData(ref format, out medium);
			try
			{
				// Any medium other than a global memory handle cannot be read below, so it is
				// treated as a COM failure; the outer finally still releases the medium.
				if (medium.tymed != ObjIdl.TYMED.TYMED_HGLOBAL) throw new COMException();
				var hGlobal = WinBase.GlobalLock(medium.u.hGlobal);
				try
				{
					// The list is copied into managed structs while the block is locked. The
					// unlock and the medium release then happen in reverse order of acquisition.
					var selectionList = new ObjSel._DS_SELECTION_LIST(hGlobal);
					Selections = new List<DirectoryObjectSelection>();

					foreach (var sel in selectionList.aDsSelection)
						Selections.Add(new DirectoryObjectSelection(sel, info.apwzAttributeNames));

					return true;
				}
				finally
				{
					WinBase.GlobalUnlock(hGlobal);
				}
			}
			finally
			{
				Ole2.ReleaseStgMedium(ref medium);
			}
		}
	}

	/// <summary>
	/// Passed to the init callbacks. UnderlyingObject is the live init wrapper, so a pre-init
	/// handler's changes to it are what Initialize receives.
	/// </summary>
	public class DirectoryObjectDialogInitEventArgs : EventArgs
	{
		public bool Cancel { get; set; }
		public ObjSel._DSOP_INIT_INFO UnderlyingObject { get; set; }
	}

	/// <summary>
	/// Managed view of one picked object; the string properties read straight from the copied
	/// native struct.
	/// </summary>
	public class DirectoryObjectSelection
	{
		public ObjSel.DS_SELECTION UnderlyingObject { get; private set; }
		public string ADSPath { get { return UnderlyingObject.pwzADsPath; } }
		public string Name { get { return UnderlyingObject.pwzName; } }
		public string Class { get { return UnderlyingObject.pwzClass; } }
		public string UPN { get { return UnderlyingObject.pwzUPN; } }
		/// <summary>
		/// Keyed case-insensitively, so lookups for objectSid or OBJECTSID find the same value.
		/// </summary>
		public Dictionary<string, object> AdditionalAttributes { get; private set; }
		public DirectoryScope Scope { get; private set; }
		public SecurityIdentifier SID { get; private set; }
		/// <summary>
		/// Each read builds a new DirectoryEntry from the ADs path, so callers get separate
		/// instances; the result is null when the picker returned no path.
		/// </summary>
		public DirectoryEntry DirectoryEntry
		{
			get
			{
				if (ADSPath == null) return null;
				return new DirectoryEntry(ADSPath);
			}
		}

		public DirectoryObjectSelection(ObjSel.DS_SELECTION dssel, string[] attrnames)
		{
			UnderlyingObject = dssel;

			// The picker returns one VARIANT per requested attribute, in request order. attrnames
			// must therefore be the same list, in the same order, that was passed at
			// initialization.
			var attrvals = Marshal.GetObjectsForNativeVariants(dssel.pvarFetchedAttributes, attrnames.Length);
			AdditionalAttributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			for (int i = 0; i < attrnames.Length; i++)
				AdditionalAttributes[attrnames[i]] = attrvals[i];

			// Reverses the mapping in AddScope. Both joined-domain kinds become Domain, and any
			// other type, such as global catalog, becomes Unknown.
			switch (dssel.flScopeType)
			{
				case ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_TARGET_COMPUTER:
					Scope = DirectoryScope.Computer;
					break;
				case ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_WORKGROUP:
					Scope = DirectoryScope.Workgroup;
					break;
				case ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN:
				case ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN:
					Scope = DirectoryScope.Domain;
					break;
				case ObjSel.DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN:
					Scope = DirectoryScope.Enterprise;
					break;
				default:
					Scope = DirectoryScope.Unknown;
					break;
			}

			object osid;
			// The SID is parsed from the binary objectSID value starting at offset 0. If the
			// attribute was not fetched or came back null, SID stays null.
			if (AdditionalAttributes.TryGetValue("objectSID", out osid) && osid != null)
				SID = new SecurityIdentifier((byte[])osid, 0);
		}
	}

	public static partial class ObjSel
	{
		/// <summary>
		/// Name of the registered clipboard format under which the picker returns its selection
		/// list.
		/// </summary>
		public const string CFSTR_DSOP_DS_SELECTION_LIST = "CFSTR_DSOP_DS_SELECTION_LIST";

		/// <summary>
		/// Field order and types mirror the native init structure. The two pointer/count pairs are
		/// filled through _DSOP_INIT_INFO rather than set directly.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DSOP_INIT_INFO
		{
			public uint cbSize;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwzTargetComputer;
			public uint cDsScopeInfos;
			public IntPtr aDsScopeInfos;
			public DSOP_FLAG flOptions;
			public uint cAttributesToFetch;
			public IntPtr apwzAttributeNames;
		}

		/// <summary>
		/// Pairs the native init struct with the unmanaged arrays it points to. The array
		/// properties read and write those arrays through MarshalUtils, and each assignment frees
		/// the previous block.
		/// </summary>
		public class _DSOP_INIT_INFO
		{
			public DSOP_INIT_INFO Struct;
			public DSOP_SCOPE_INIT_INFO[] aDsScopeInfos
			{
				get { return MarshalUtils.PtrToArray<DSOP_SCOPE_INIT_INFO>(UnmanagedType.Struct, Struct.aDsScopeInfos, Struct.cDsScopeInfos); }
				set { MarshalUtils.ArrayToPtr(value, UnmanagedType.Struct, ref Struct.aDsScopeInfos, ref Struct.cDsScopeInfos); }
			}
			public string[] apwzAttributeNames
			{
				get { return MarshalUtils.PtrToArray<string>(UnmanagedType.LPWStr, Struct.apwzAttributeNames, Struct.cAttributesToFetch); }
				set { MarshalUtils.ArrayToPtr(value, UnmanagedType.LPWStr, ref Struct.apwzAttributeNames, ref Struct.cAttributesToFetch); }
			}

			/// <summary>
			/// Assigning null through the setters frees both unmanaged arrays and zeroes their
			/// pointers and counts once the wrapper is collected.
			/// </summary>
			~_DSOP_INIT_INFO()
			{
				aDsScopeInfos = null;
				apwzAttributeNames = null;
			}
		}

		[Flags]
		public enum DSOP_FLAG : uint
		{
			DSOP_FLAG_MULTISELECT = 0x00000001,
			DSOP_FLAG_SKIP_TARGET_COMPUTER_DC_CHECK = 0x00000002
		}

		[Flags]
		public enum DSOP_SCOPE_TYPE : uint
		{
			DSOP_SCOPE_TYPE_TARGET_COMPUTER = 0x00000001,
			DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN = 0x00000002,
			DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN = 0x00000004,
			DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN = 0x00000008,
			DSOP_SCOPE_TYPE_GLOBAL_CATALOG = 0x00000010,
			DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN = 0x00000020,
			DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN = 0x00000040,
			DSOP_SCOPE_TYPE_WORKGROUP = 0x00000080,
			DSOP_SCOPE_TYPE_USER_ENTERED_UPLEVEL_SCOPE = 0x00000100,
			DSOP_SCOPE_TYPE_USER_ENTERED_DOWNLEVEL_SCOPE = 0x00000200
		}

		[Flags]
		public enum DSOP_SCOPE_FLAG : uint
		{
			DSOP_SCOPE_FLAG_STARTING_SCOPE = 0x00000001,
			DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT = 0x00000002,
			DSOP_SCOPE_FLAG_WANT_PROVIDER_LDAP = 0x00000004,
			DSOP_SCOPE_FLAG_WANT_PROVIDER_GC = 0x00000008,
			DSOP_SCOPE_FLAG_WANT_SID_PATH = 0x00000010,
			DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH = 0x00000020,
			DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS = 0x00000040,
			DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS = 0x00000080,
			DSOP_SCOPE_FLAG_DEFAULT_FILTER_COMPUTERS = 0x00000100,
			DSOP_SCOPE_FLAG_DEFAULT_FILTER_CONTACTS = 0x00000200
		}

		[Flags]
		public enum DSOP_FILTER : uint
		{
			DSOP_FILTER_INCLUDE_ADVANCED_VIEW = 0x00000001,
			DSOP_FILTER_USERS = 0x00000002,
			DSOP_FILTER_BUILTIN_GROUPS = 0x00000004,
			DSOP_FILTER_WELL_KNOWN_PRINCIPALS = 0x00000008,
			DSOP_FILTER_UNIVERSAL_GROUPS_DL = 0x00000010,
			DSOP_FILTER_UNIVERSAL_GROUPS_SE = 0x00000020,
			DSOP_FILTER_GLOBAL_GROUPS_DL = 0x00000040,
			DSOP_FILTER_GLOBAL_GROUPS_SE = 0x00000080,
			DSOP_FILTER_DOMAIN_LOCAL_GROUPS_DL = 0x00000100,
			DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE = 0x00000200,
			DSOP_FILTER_CONTACTS = 0x00000400,
			DSOP_FILTER_COMPUTERS = 0x00000800
		}

		[Flags]
		public enum DSOP_DOWNLEVEL_FILTER : uint
		{
			DSOP_DOWNLEVEL_FILTER_USERS = 0x80000001,
			DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS = 0x80000002,
			DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS = 0x80000004,
			DSOP_DOWNLEVEL_FILTER_COMPUTERS = 0x80000008,
			DSOP_DOWNLEVEL_FILTER_WORLD = 0x80000010,
			DSOP_DOWNLEVEL_FILTER_AUTHENTICATED_USER = 0x80000020,
			DSOP_DOWNLEVEL_FILTER_ANONYMOUS = 0x80000040,
			DSOP_DOWNLEVEL_FILTER_BATCH = 0x80000080,
			DSOP_DOWNLEVEL_FILTER_CREATOR_OWNER = 0x80000100,
			DSOP_DOWNLEVEL_FILTER_CREATOR_GROUP = 0x80000200,
			DSOP_DOWNLEVEL_FILTER_DIALUP = 0x80000400,
			DSOP_DOWNLEVEL_FILTER_INTERACTIVE = 0x80000800,
			DSOP_DOWNLEVEL_FILTER_NETWORK = 0x80001000,
			DSOP_DOWNLEVEL_FILTER_SERVICE = 0x80002000,
			DSOP_DOWNLEVEL_FILTER_SYSTEM = 0x80004000,
			DSOP_DOWNLEVEL_FILTER_EXCLUDE_BUILTIN_GROUPS = 0x80008000,
			DSOP_DOWNLEVEL_FILTER_TERMINAL_SERVER = 0x80010000,
			DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS = 0x80020000,
			DSOP_DOWNLEVEL_FILTER_LOCAL_SERVICE = 0x80040000,
			DSOP_DOWNLEVEL_FILTER_NETWORK_SERVICE = 0x80080000,
			DSOP_DOWNLEVEL_FILTER_REMOTE_LOGON = 0x80100000,
			DSOP_DOWNLEVEL_FILTER_INTERNET_USER = 0x80200000,
			DSOP_DOWNLEVEL_FILTER_OWNER_RIGHTS = 0x80400000,
			DSOP_DOWNLEVEL_FILTER_SERVICES = 0x80800000
		}

		public struct DSOP_UPLEVEL_FILTER_FLAGS
		{
			public DSOP_FILTER flBothModes;
			public DSOP_FILTER flMixedModeOnly;
			public DSOP_FILTER flNativeModeOnly;
		}

		public struct DSOP_FILTER_FLAGS
		{
			public DSOP_UPLEVEL_FILTER_FLAGS Uplevel;
			public DSOP_DOWNLEVEL_FILTER flDownlevel;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DSOP_SCOPE_INIT_INFO
		{
			public uint cbSize;
			public DSOP_SCOPE_TYPE flType;
			public DSOP_SCOPE_FLAG flScope;
			/// <summary>
			/// These are nested value structs, so the filters sit inline in the scope struct,
			/// matching the native layout.
			/// </summary>
			public DSOP_FILTER_FLAGS FilterFlags;
			/// <summary>
			/// AddScope leaves both strings null.
			/// </summary>
			public string pwzDcName;
			public string pwzADsPath;
			public int hr;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DS_SELECTION
		{
			public string pwzName; // PWSTR
			public string pwzADsPath; // PWSTR
			public string pwzClass; // PWSTR
			public string pwzUPN; // PWSTR
			public IntPtr pvarFetchedAttributes; // PVARIANT
			public DSOP_SCOPE_TYPE flScopeType; // ULONG
		}

		/// <summary>
		/// Native layout of the list header followed by its first selection. Later selections
		/// follow in memory, and only cItems tells how many there are.
		/// </summary>
		public struct DS_SELECTION_LIST
		{
			public uint cItems;
			public uint cFetchedAttributes;
			public DS_SELECTION aDsSelection;
		}

		public class _DS_SELECTION_LIST
		{
			public DS_SELECTION_LIST Struct;
			public DS_SELECTION[] aDsSelection;

			public _DS_SELECTION_LIST(IntPtr addr)
			{
				Struct = MarshalUtils.PtrToStructure<DS_SELECTION_LIST>(addr);
				// The selection array starts at the header size minus one selection, which is
				// where aDsSelection sits. On 64-bit, DS_SELECTION is five pointers (40 bytes)
				// plus a 4-byte ULONG, padded to 48. The list is then 4 + 4 + 48 = 56 bytes, so
				// the array begins at addr + 8.
				aDsSelection = MarshalUtils.PtrToArray<DS_SELECTION>(UnmanagedType.Struct, new IntPtr(addr.ToInt64() +
					Marshal.SizeOf(typeof(DS_SELECTION_LIST)) - Marshal.SizeOf(typeof(DS_SELECTION))), Struct.cItems);
			}
		}

		/// <summary>
		/// Only Initialize and InvokeDialog are declared, in the order of their interface slots.
		/// Initialize must run before InvokeDialog.
		/// </summary>
		[ComImport]
		[Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IDsObjectPicker
		{
			void Initialize(ref DSOP_INIT_INFO pInitInfo);
			ObjIdl.IDataObject InvokeDialog(IntPtr hwndParent);
		}
	}
}
