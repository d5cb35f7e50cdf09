using System;


namespace obteren.e2kfdacl
{
	/// <summary>
	/// Internal class that represents an ACE
	/// </summary>
	internal class ACE
	{
		private string			sid;
		private string			nt4name;
		private Entity.Types	type;
		private int				mask;
		private bool			allowOrDeny;
		private bool			inherited;

		/// <summary>
		/// Entries start as not inherited; callers that read an inherited entry set Inherited
		/// afterwards.
		/// </summary>
		internal ACE(string ObjectSID, int AccessMask, Entity.Types ObjectType, string NT4AccountName, bool Allow)
		{
			allowOrDeny		= Allow;
			mask			= AccessMask;
			sid				= ObjectSID;
			type			= ObjectType;
			nt4name			= NT4AccountName;
			inherited		= false;
		}

		/// <summary>
		/// Is the ACE inherited
		/// </summary>
		internal bool Inherited
		{
			get { return inherited; }
			set { inherited = value; }
		}

		/// <summary>
		/// Is the ACE Access Allowed type
		/// </summary>
		internal bool IsAllow
		{
			// Allow and deny are one flag, so an entry is always exactly one of the two and IsDeny
			// is always its negation.
			get	{ return allowOrDeny;}
		}

		/// <summary>
		/// Is the ACE Access Denied type
		/// </summary>
		internal bool IsDeny
		{
			get	{ return ! allowOrDeny; }
		}

		internal string Sid
		{
			get{ return sid;}
		}

		internal Entity.Types Type
		{
			get{return type;}
		}

		/// <summary>
		/// Writable so an Entity can rewrite the mask in place while the entry keeps its slot in
		/// the list.
		/// </summary>
		internal int Mask
		{
			get {return mask;}
			set {mask = value;}
		}

		internal string Name
		{
			get{ return nt4name;}
		}

	}
}
