using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace obteren.e2kfdacl
{
	/// <summary>
	/// The DACL of an Exchange 2000 store folder, read from and written back to the folder's XML
	/// security descriptor.
	/// </summary>
	public class ExchFolderDACL
	{
		#region Class Variables
		/// <summary>
		/// Namespace of the Exchange store XML security descriptor.
		/// </summary>
		private const string		SecurityNamespace	= "http://schemas.microsoft.com/security/";

		/// <summary>
		/// Type words of the descriptor's sid elements, by Entity.Types value.
		/// </summary>
		private static readonly string[] TypeWords	= { "user", "group", "alias", "well_known_group", "unknown" };

		internal ArrayList			effectiveAceList		= new ArrayList();
		internal ArrayList			subcontainerAceList		= new ArrayList();
		internal ArrayList			subitemAceList			= new ArrayList();
		internal EntityCollection	entityList;

		private XmlDocument			xmlDoc					= new XmlDocument();
		private XmlNamespaceManager	nsManager;
		#endregion

		#region Constructors
		/// <summary>
		/// Reads the DACL from a folder's XML security descriptor.
		/// </summary>
		/// <param name="XmlSecurityDescriptor">the security descriptor as XML text</param>
		public ExchFolderDACL(string XmlSecurityDescriptor)
		{
			entityList		= new EntityCollection(this);
			xmlDoc.LoadXml(XmlSecurityDescriptor);
			nsManager		= new XmlNamespaceManager(xmlDoc.NameTable);
			nsManager.AddNamespace("S", SecurityNamespace);

			ReadAces(effectiveAceList, "effective_aces");
			ReadAces(subcontainerAceList, "subcontainer_inheritable_aces");
			ReadAces(subitemAceList, "subitem_inheritable_aces");

			// One entity per distinct SID, in the order the SIDs first appear.
			Hashtable known = new Hashtable();
			foreach (ArrayList list in new ArrayList[] { effectiveAceList, subcontainerAceList, subitemAceList })
			{
				foreach (ACE ace in list)
				{
					if (! known.Contains(ace.Sid))
					{
						Entity entity = new Entity(ace.Name, ace.Type, ace.Sid);
						entity.parentEntityColl = entityList;
						entityList.entities.Add(entity);
						known.Add(ace.Sid, entity);
					}
				}
			}

			UpdateMaskPointers();
			foreach (Entity entity in entityList.entities)
				entity.UpdateRightsFromMasks();
		}
		#endregion

		#region public properties
		/// <summary>
		/// The entities of this DACL.
		/// </summary>
		public EntityCollection Entities
		{
			get { return entityList; }
		}

		/// <summary>
		/// The security descriptor as XML text, with the DACL as it now stands.
		/// </summary>
		public string SecurityDescriptor
		{
			get
			{
				WriteAces(effectiveAceList, "effective_aces");
				WriteAces(subcontainerAceList, "subcontainer_inheritable_aces");
				WriteAces(subitemAceList, "subitem_inheritable_aces");
				return xmlDoc.OuterXml;
			}
		}
		#endregion

		#region internal operations
		/// <summary>
		/// Points every entity's maskPointers at its first allow and first deny ACE in each list.
		/// </summary>
		internal void UpdateMaskPointers()
		{
			foreach (Entity entity in entityList.entities)
			{
				entity.maskPointers = new int[] {
					FindAce(effectiveAceList, entity.Sid, true),
					FindAce(effectiveAceList, entity.Sid, false),
					FindAce(subcontainerAceList, entity.Sid, true),
					FindAce(subcontainerAceList, entity.Sid, false),
					FindAce(subitemAceList, entity.Sid, true),
					FindAce(subitemAceList, entity.Sid, false) };
			}
		}

		private static int FindAce(ArrayList list, string sid, bool allow)
		{
			for (int i = 0; i < list.Count; i++)
			{
				ACE ace = (ACE)list[i];
				if (ace.Sid == sid && ace.IsAllow == allow)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Reads the allow and deny ACEs of one list element into an ACE list.
		/// </summary>
		private void ReadAces(ArrayList list, string listName)
		{
			XmlNodeList nodes = xmlDoc.SelectNodes("/S:security_descriptor/S:dacl/S:" + listName
				+ "/*[self::S:access_allowed_ace or self::S:access_denied_ace]", nsManager);
			foreach (XmlNode node in nodes)
			{
				XmlNode typeNode	= node.SelectSingleNode("S:sid/S:type", nsManager);
				XmlNode nameNode	= node.SelectSingleNode("S:sid/S:nt4_compatible_name", nsManager);
				int type			= typeNode == null ? -1 : Array.IndexOf(TypeWords, typeNode.InnerText);

				ACE ace = new ACE(
					node.SelectSingleNode("S:sid/S:string_sid", nsManager).InnerText,
					int.Parse(node.SelectSingleNode("S:access_mask", nsManager).InnerText, NumberStyles.HexNumber),
					type < 0 ? Entity.Types.Unknown : (Entity.Types)type,
					nameNode == null ? null : nameNode.InnerText,
					node.LocalName == "access_allowed_ace");
				foreach (XmlAttribute attribute in node.Attributes)
				{
					if (attribute.LocalName == "inherited")
						ace.Inherited = attribute.Value == "1";
				}
				list.Add(ace);
			}
		}

		/// <summary>
		/// Rewrites one list element of the held document from an ACE list.
		/// </summary>
		private void WriteAces(ArrayList list, string listName)
		{
			XmlNode dacl		= xmlDoc.SelectSingleNode("/S:security_descriptor/S:dacl", nsManager);
			XmlNode listNode	= dacl.SelectSingleNode("S:" + listName, nsManager);
			if (listNode == null)
				listNode		= AddElement(dacl, listName, null);
			while (listNode.HasChildNodes)
				listNode.RemoveChild(listNode.FirstChild);

			foreach (ACE ace in list)
			{
				XmlNode aceNode = AddElement(listNode, ace.IsAllow ? "access_allowed_ace" : "access_denied_ace", null);
				if (ace.Inherited)
				{
					XmlAttribute inherited = xmlDoc.CreateAttribute(dacl.Prefix, "inherited", SecurityNamespace);
					inherited.Value = "1";
					aceNode.Attributes.Append(inherited);
				}
				AddElement(aceNode, "access_mask", ace.Mask.ToString("x"));
				XmlNode sidNode = AddElement(aceNode, "sid", null);
				AddElement(sidNode, "string_sid", ace.Sid);
				AddElement(sidNode, "type", TypeWords[(int)ace.Type]);
				if (ace.Name != null)
					AddElement(sidNode, "nt4_compatible_name", ace.Name);
			}
		}

		private XmlNode AddElement(XmlNode parent, string name, string text)
		{
			XmlNode element = parent.AppendChild(xmlDoc.CreateElement(parent.Prefix, name, SecurityNamespace));
			if (text != null)
				element.InnerText = text;
			return element;
		}
		#endregion
	}
}
