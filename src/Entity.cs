using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace obteren.e2kfdacl
{
	/// <summary>
	/// Class that contains all the information about an Entity in a DACL,
	/// like SID, NT4 name and rights it has been assigned.
	/// </summary>
	///
	///
	public class Entity
	{
		//member variables
		private string		    sid;				// the SID of the entity
		private string		    nt4name;			// the NT4 account name
		private Roles		    role;				// the role of the entity
		private Types		    type;				// the type of the Entity
		internal EntityCollection	parentEntityColl;	// the collection holding this entity
		/// <summary>
		/// Rights flags by index: 0 create items, 1 read items, 2 create subfolders, 3 folder
		/// owner, 4 folder contact, 5 folder visible, 6 edit all, 7 edit own, 8 delete all, 9
		/// delete own.
		/// </summary>
		private bool[]		    rights				= new bool[10];
		/// <summary>
		/// Indexes into the parent DACL lists: 0 and 1 are the allow and deny entries in
		/// effectiveAceList, 2 and 3 in subcontainerAceList, 4 and 5 in subitemAceList. -1 means
		/// there is no such entry.
		/// </summary>
		internal int[]		    maskPointers		= new int[] { -1, -1, -1, -1, -1, -1 };

		/// <summary>
		/// Constructor
		/// </summary>
		internal Entity(string objectSid, Types TypeOfObject, bool[] ArrayOfRights)
		{
            this.sid                    = objectSid;
            this.type                   = TypeOfObject;
            this.rights                 = ArrayOfRights;
        }

		/// <summary>
		/// Constructor
		/// </summary>
		internal Entity(string NT4Name, Types TypeOfObject, string objectSid)
		{
            sid                         = objectSid;
            type                        = TypeOfObject;
            nt4name                     = NT4Name;
		}

		//constructor used internally to construct reed onlt entities derived from an ACE Sid
		internal Entity(string objectSid)
		{
            // Builds a read-only entity from a SID string alone, with all rights false, and
            // resolves its account name and type on the local machine.
            rights                      = new bool[10];
            maskPointers                = new int[6] { -1, -1, -1, -1, -1, -1 };
            sid                         = objectSid;

            rights                      = new bool[] { false,
                                                       false,
                                                       false,
                                                       false,
                                                       false,
                                                       false,
                                                       false,
                                                       false,
                                                       false,
                                                       false};
            // Both buffers hold 50 characters; LookupAccountSid returns false when a name does not
            // fit, and that ends in the exception below.
            int dwName                  = 50;
		    int dwDomainName            = 50;
            StringBuilder Name          = new StringBuilder(dwName);
		    StringBuilder DomainName    = new StringBuilder(dwDomainName);

            byte[] bSid = ConvertStringSidToBytes(objectSid);
            // The binary SID goes into unmanaged memory because the native call takes a pointer;
            // it is freed right after the call, before the result is checked.
            IntPtr psid = Marshal.AllocHGlobal(bSid.Length);
            Marshal.Copy(bSid, 0, psid, bSid.Length);

			int			snu;
            bool		res = LookupAccountSid(null, psid, Name, ref dwName, DomainName, ref dwDomainName, out snu);
            Marshal.FreeHGlobal(psid);

			//validate the lookup
			if (res == false)
                throw new Exception("LookupAccountSid failed on SID: " + objectSid);

            // Name is stored as DOMAIN\account.
            nt4name                     = DomainName.ToString() + "\\" + Name.ToString();

            if (snu == 1)               // SidTypeUser
                type                    = Types.User;
            else if (snu == 2)          // SidTypeGroup
                type                    = Types.Group;
            else if (snu == 4)          // SidTypeAlias
                type                    = Types.Alias;
            else if (snu == 5)          // SidTypeWellKnownGroup
                type                    = Types.WellKnownGroup;
            else
			{
                // Any other account type (for example a deleted or unknown account) cannot become
                // an Entity through this constructor.
                throw new Exception("Unsupported object type.");
			}
		}

        /// <summary>
        /// Turns "S-R-A-s1-s2-..." into the binary SID layout: revision byte, sub-authority count,
        /// six authority bytes, then each sub-authority as four little-endian bytes. For
        /// "S-1-5-32-544": byte 0 is 1, byte 1 is 2, byte 7 is 5, then 32 and 544 at offsets 8 and
        /// 12, giving 16 bytes.
        /// </summary>
        private static byte[] ConvertStringSidToBytes( string SidString)
        {
            //break out any "-" in the SID
            StringBuilder stringSid     = new StringBuilder();
            // Scratch buffer of 100 bytes; the loop writes 8 + 4 per sub-authority, so more than
            // 23 sub-authorities would run past it.
            byte[] iSid                 = new byte[100];
            stringSid.Append(SidString);
            // Drops the leading "S-".
            stringSid.Remove(0, 2);

            iSid[0]                     = System.Convert.ToByte(stringSid.ToString().Substring(0, 
                                                                stringSid.ToString().IndexOf('-')), 10);
            stringSid.Remove(0, stringSid.ToString().IndexOf('-') + 1);

            char[] delimiter            = { '-' };
            string[] segmentsInSid      = stringSid.ToString().Split(delimiter, 100);

	        // Segments left after the revision are the authority plus the sub-authorities, so the
	        // count is one less.
	        iSid[1]                     = System.Convert.ToByte(segmentsInSid.Length - 1);
	        iSid[2]                     = 0;
	        iSid[3]                     = 0;
	        iSid[4]                     = 0;
	        iSid[5]                     = 0;
	        iSid[6]                     = 0;
            // Only the lowest authority byte is filled; the other five stay zero, so the authority
            // must fit in 0 to 255 or ToByte throws.
            iSid[7]                     = System.Convert.ToByte(stringSid.ToString().Substring(0, 
                                                                stringSid.ToString().IndexOf('-')), 10);

  	        stringSid.Remove(0, stringSid.ToString().IndexOf('-') + 1);

            int pIndex                  = 8;
  	        for (int i = 0; i < segmentsInSid.Length - 1; i++)
    	    {
	            uint n;
                // The last sub-authority has no trailing dash, so it is parsed from the whole
                // remainder.
                if (stringSid.ToString().IndexOf('-') > 0)
                    n = System.Convert.ToUInt32(
                        stringSid.ToString().Substring(0, stringSid.ToString().IndexOf('-')));
                else
                    n = System.Convert.ToUInt32(stringSid.ToString());

                // convert n to array of bytes and move array of bytes into iSid at position pIndex
                byte[] temp = BitConverter.GetBytes(n);
                iSid[pIndex] = temp[0];
                iSid[pIndex + 1] = temp[1];
                iSid[pIndex + 2] = temp[2];
                iSid[pIndex + 3] = temp[3];
                pIndex += 4;
      	        // Strips the parsed value and its dash; on the last pass IndexOf returns -1 and
      	        // Remove(0, 0) changes nothing.
      	        stringSid.Remove(0, stringSid.ToString().IndexOf('-') + 1);
	        }
            // ok, our sid is now contained in iSid. Copy the bytes used into the result
            byte[] actual               = new byte[pIndex];
            for (int i = 0; i < pIndex; i++)
                actual[i]				= iSid[i];
            return actual;
        }

		/// <summary>
		/// Deletes the Entity. All rights this Entity has been assigned are removed!
		/// </summary>
		public void Delete()
		{
			//clean up the ACL	
			RemoveTheseAces();
			// Order matters: the ACEs go first while the entity still knows its parent, then every
			// remaining entity's pointers are recomputed because removals shifted list indexes.
			this.parentEntityColl.entities.Remove(this);
			this.parentEntityColl.ParentDACL.UpdateMaskPointers();
		}

        /// <summary>
        /// Sets the Role of this <see cref="Entity"/> based on existing rights.
        /// This is useful if a <see cref="Role"/> might be a bit out of sync.
        /// </summary>
        public void RepairRole()
        {
            // Derives Role only from the exact mask pairs below (effective allow entry and subitem
            // allow entry); a pair that matches none leaves Role unchanged.
            try 
            {
                int EffectiveSD				= 0;
                int SubitemSD				= 0;

                if (maskPointers[0] > -1)
                    EffectiveSD				= ((ACE)parentEntityColl.ParentDACL.effectiveAceList[maskPointers[0]]).Mask;

                if (maskPointers[4] > -1)
                    SubitemSD				= ((ACE)parentEntityColl.ParentDACL.subitemAceList[maskPointers[4]]).Mask;

                if (EffectiveSD == 0x001200A9 && SubitemSD == 0x001200A9)
                    this.Role				= Roles.Reviewer;
                else if(EffectiveSD == 0x001200AF && 
                    SubitemSD == 0x001F07BF)
                    this.Role				= Roles.PublishingEditor;
                else if(EffectiveSD == 0x001200AF && 
                    SubitemSD == 0x001200A9)
                    this.Role				= Roles.PublishingAuthor;
                else if(EffectiveSD == 0x001F07BF && 
                    SubitemSD == 0x001F07BF)
                    this.Role				= Roles.Owner;
                else if(EffectiveSD == 0x001200AB && 
                    SubitemSD == 0x001200A9)
                    this.Role               = Roles.NonEditingAuthor;
                else if(EffectiveSD == 0x001200AB && 
                    SubitemSD == 0x001F07BF)
                    this.Role				= Roles.Editor;
                else if(EffectiveSD == 0x001200AB && 
                    SubitemSD == 0)
                    this.Role				= Roles.Contributor;
                else if(EffectiveSD == 0x001200AB && 
                    SubitemSD == 0x001206A9)
                    this.Role				= Roles.Author;
                else if(EffectiveSD == 0x001200A9 && 
                    SubitemSD == 0)
                    this.Role				= Roles.FolderVisible;

            }
            catch(Exception e)
            {
                throw (e);
            }
        }


		//internal method used to snc rights from masks
		internal void UpdateRightsFromMasks()
		{
			// Reads the current allow masks through maskPointers and turns set bits into rights
			// flags. It only ever sets flags to true and never clears one.
			int EffectiveSD				= 0;
			int SubitemSD				= 0;

			if (maskPointers[0] > -1)
				EffectiveSD				= ((ACE)parentEntityColl.ParentDACL.effectiveAceList[maskPointers[0]]).Mask;

			if (maskPointers[4] > -1)
				SubitemSD				= ((ACE)parentEntityColl.ParentDACL.subitemAceList[maskPointers[4]]).Mask;

			//find the rights
			if ((EffectiveSD & Constants.fsdrightCreateItem) == Constants.fsdrightCreateItem)
				rights[0]				= true;
			// Read items comes from the item mask, not the folder mask.
			if ((SubitemSD & Constants.fsdrightReadProperty) == Constants.fsdrightReadProperty)
				rights[1]				= true;
			if ((EffectiveSD & Constants.fsdrightCreateContainer) == Constants.fsdrightCreateContainer)
				rights[2]				= true;
			// Folder owner needs every bit of sdrightsFolderOwner, not just one of them.
			if ((EffectiveSD & Constants.sdrightsFolderOwner) == Constants.sdrightsFolderOwner)
                rights[3] =             true;
			if ((EffectiveSD & Constants.fsdrightContact) == Constants.fsdrightContact)
                rights[4] =             true;
			if ((EffectiveSD & Constants.fsdrightViewItem) == Constants.fsdrightViewItem)
				rights[5]				= true;
			// Edit all implies edit own, so both flags are set; a mask with only the own-item bit
			// sets edit own alone.
			if ((SubitemSD & Constants.fsdrightWriteProperty) == Constants.fsdrightWriteProperty)
			{
				rights[6]				= true; 
				rights[7]				= true;
			}
			else if ((SubitemSD & Constants.fsdrightWriteOwnProperty) == Constants.fsdrightWriteOwnProperty)
				rights[7]				= true;
			// Same pairing for delete: a delete-any mask implies delete own.
			if ((SubitemSD & Constants.fsdrightDelete) == Constants.fsdrightDelete)
			{
				rights[8]				= true;
				rights[9]				= true;
			}
            else if ((SubitemSD & Constants.fsdrightDeleteOwnItem) == Constants.fsdrightDeleteOwnItem)
				rights[9]				= true;

            // Read items or folder owner implies the folder is visible.
            if (rights[1] || rights[3])
            {
                //if the entity rights hold folder visible, we should set this flag in our rights array 
				rights[5]				= true;
            }

            // Role is recomputed after the flags, since it is derived from them.
            role                        = UpdateRoleFromRights();
		}

		//internal method which updates the roles based on the currnet rights array
		private Roles UpdateRoleFromRights() 
		{
			// Maps the ten flags to the first matching named role, otherwise Custom. Folder
			// contact (index 4) is never checked, so it never changes the role.
			Roles	tempRole			= role;

			//find the rights
			if(rights[0] && rights[1] && rights[2] &&
				rights[3] && rights[5] && rights[6] && 
				rights[8])
                tempRole				= Roles.Owner;
            else if (rights[0] && !rights[1] && !rights[2] &&
                !rights[3] && rights[5] && !rights[6] && !rights[7]
                && !rights[8] && !rights[9])
                tempRole				= Roles.Contributor;
            else if (!rights[0] && rights[1] && !rights[2] &&
                !rights[3] && rights[5] && !rights[6] && !rights[7] &&
                !rights[8] && !rights[9])
                tempRole				= Roles.Reviewer;
            else if (rights[0] && rights[1] && !rights[2] &&
                !rights[3] && rights[5] && !rights[6] && !rights[7] 
                && !rights[8] && rights[9])
                tempRole				= Roles.NonEditingAuthor;
            else if (rights[0] && rights[1] && !rights[2] &&
                !rights[3] && rights[5] && !rights[6] && rights[7] &&	
                !rights[8] && rights[9])
				tempRole				= Roles.Author;
            else if (rights[0] && rights[1] && rights[2] &&
                !rights[3] && rights[5] && !rights[6] && rights[7] &&
                !rights[8] && rights[9])
				tempRole				= Roles.PublishingAuthor;
            else if (rights[0] && rights[1] && !rights[2] &&
                !rights[3] && rights[5] && rights[6] && 
                rights[7] && rights[8] && rights[9])
                tempRole				= Roles.Editor;
            else if (rights[0] && rights[1] && rights[2] &&
                !rights[3] && rights[5] && rights[6] && 
                rights[7] && rights[8] && rights[9])
				tempRole				= Roles.PublishingEditor;
            else if (!rights[0] && !rights[1] && !rights[2] &&
                !rights[3] && rights[5] && !rights[6] && !rights[7] &&
                !rights[8] && !rights[9])
				tempRole				= Roles.FolderVisible;
            else if (!rights[0] && !rights[1] && !rights[2] &&
                !rights[3] && !rights[5] && !rights[6] && !rights[7] &&
                !rights[8] && !rights[9])
				tempRole				= Roles.None;
			else
				tempRole				= Roles.Custom;

			return tempRole;
		}

		//internal method used to sync masks from rights
		internal void UpdateMasksFromRights()
		{
			//clean ACE's
			RemoveTheseAces();

			//don't create ACE for non-existing entities
			if(Type == Types.Unknown)
				return;

            // Pointers must be refreshed after the insert, because the mask writes below index the
            // lists through maskPointers.
            parentEntityColl.ParentDACL.entityList.InsertAces(this);
			parentEntityColl.ParentDACL.UpdateMaskPointers();


			//create new masks
			int[]	masks				= GenerateMasksForRights();
			int		maskFoldersAllow	= masks[0];
			int		maskFoldersDeny		= masks[1];
			int		maskItemsAllow		= masks[2];
			int		maskItemsDeny		= masks[3];

			//update the ACE's
			//effective folder ACE allow
			ACE		aceEffectiveA		= null;
			//effective folder ACE deny
			ACE		aceEffectiveD		= null;
			//subfolder folder ACE allow
			ACE		aceSubcontainerA	= null;
			//subfolder folder ACE deny
			ACE		aceSubcontainerD	= null;
			//message ACE allow
			ACE		aceItemA			= null;
			//message ACE deny
			ACE		aceItemD			= null;

			aceEffectiveA					= (ACE)parentEntityColl.ParentDACL.effectiveAceList[maskPointers[0]];
			aceEffectiveA.Mask				= maskFoldersAllow;

			aceSubcontainerA				= (ACE)parentEntityColl.ParentDACL.subcontainerAceList[maskPointers[2]];
			// The subcontainer entry takes the same folder mask as the effective entry.
			aceSubcontainerA.Mask			= maskFoldersAllow;

			aceItemA						= (ACE)parentEntityColl.ParentDACL.subitemAceList[maskPointers[4]];
			// The item entry takes the item mask instead.
			aceItemA.Mask					= maskItemsAllow;

			// For this SID only the allow entries get masks; the deny entries are left untouched.
			if((sid != "S-1-1-0"))
			{
				aceEffectiveD					= (ACE)parentEntityColl.ParentDACL.effectiveAceList[maskPointers[1]];
				aceEffectiveD.Mask				= maskFoldersDeny;

				aceSubcontainerD                = (ACE)parentEntityColl.ParentDACL.subcontainerAceList[maskPointers[3]];
				aceSubcontainerD.Mask			= maskFoldersDeny;

				aceItemD                        = (ACE)parentEntityColl.ParentDACL.subitemAceList[maskPointers[5]];
				aceItemD.Mask					= maskItemsDeny;
			}

		}

		/// <summary>
		/// Returns four security masks in this order: folder allow, folder deny, item allow, item
		/// deny. Every right not allowed is denied explicitly.
		/// </summary>
		internal int[] GenerateMasksForRights()
		{	
			int				maskFoldersAllow		= 0;
			int				maskFoldersDeny			= 0;
			int				maskItemsAllow			= 0;
			int				maskItemsDeny			= 0;
			// All ten folder right bits together: 0x7FB (2043).
			int				allRights				= Constants.frightsReadAny | Constants.frightsCreate |
													  Constants.frightsEditOwned | Constants.frightsDeleteOwned |
													  Constants.frightsEditAny | Constants.frightsDeleteAny |
													  Constants.frightsCreateSubfolder | Constants.frightsOwner |
													  Constants.frightsContact | Constants.frightsVisible;

			//set the allow masks
			if(rights[0])
				maskFoldersAllow					|= Constants.frightsCreate;             // create items
			if(rights[1])
			{
				maskFoldersAllow					|= Constants.frightsReadAny;      
				maskItemsAllow						|= Constants.frightsReadAny;    
            }
			if(rights[2])
				maskFoldersAllow					|= Constants.frightsCreateSubfolder;    // folder create
			if(rights[3])
				maskFoldersAllow					|= Constants.frightsOwner;				// folder owner
			if(rights[4])
				maskFoldersAllow					|= Constants.frightsContact;            // folder contact
			if(rights[5])
				maskFoldersAllow					|= Constants.frightsVisible;            // folder visible

			if(rights[6])                          
				maskItemsAllow						|= Constants.frightsEditAny;            // item edit all 
			if(rights[7])
				maskItemsAllow						|= Constants.frightsEditOwned;          // item edit own

			if(rights[8])		
				maskItemsAllow						|= Constants.frightsDeleteAny;          // item delete all
			if(rights[9])
				maskItemsAllow						|= Constants.frightsDeleteOwned;        // item delete own

			//set deny masks for all allow rights we don't set
			maskFoldersDeny							= allRights & ~maskFoldersAllow;
			maskItemsDeny							= allRights & ~maskItemsAllow;

			
			//generate four masks for folder allow, folder deny, item allow, item deny
			int[]		masks					= new int[4];
			// For Reviewer: folder allow 1025 becomes 0x001200A9 | 0x800 = 0x001208A9, and
			// item allow 1 becomes the same 0x001208A9.
			masks[0]							= SDRightsFromRights(maskFoldersAllow, false);
			masks[1]							= SDRightsFromRights(maskFoldersDeny, false);
			masks[2]							= SDRightsFromRights(maskItemsAllow, true);
			masks[3]							= SDRightsFromRights(maskItemsDeny, true);
			return masks;
		}

		/// <summary>
		/// Checks whether this Entity has Access Masks assigned that can be translated to Roles and Role rights
		/// </summary>
		public bool MasksAreValid
		{
			get
			{
				// Compares the masks in the layout UpdateMasksFromRights writes; an absent entry
				// reads as 0, as in UpdateRightsFromMasks.
				int[]	masks				= GenerateMasksForRights();
				bool	valid				= MaskAt(parentEntityColl.ParentDACL.effectiveAceList, maskPointers[0]) == masks[0]
					&& MaskAt(parentEntityColl.ParentDACL.subcontainerAceList, maskPointers[2]) == masks[0]
					&& MaskAt(parentEntityColl.ParentDACL.subitemAceList, maskPointers[4]) == masks[2];

				// No deny entries are written for this SID, so none are compared.
				if (sid != "S-1-1-0")
					valid					= valid
						&& MaskAt(parentEntityColl.ParentDACL.effectiveAceList, maskPointers[1]) == masks[1]
						&& MaskAt(parentEntityColl.ParentDACL.subcontainerAceList, maskPointers[3]) == masks[1]
						&& MaskAt(parentEntityColl.ParentDACL.subitemAceList, maskPointers[5]) == masks[3];
				return valid;
			}
		}

		//mask of the ACE at a mask pointer, 0 where there is none
		private static int MaskAt(ArrayList aceList, int pointer)
		{
			return pointer > -1 ? ((ACE)aceList[pointer]).Mask : 0;
		}

		//method for converting folder rights to SD rights
		protected int SDRightsFromRights(int rights, bool fMessage)
		{
			int		SDRights	= 0;
			if(rights == Constants.rightsNone)
				SDRights		= Constants.sdrightsNone;
			else if(fMessage)
			{
				if((rights & Constants.frightsEditAny) == Constants.frightsEditAny)
					SDRights	|= 0x001E0116;
				if((rights & Constants.frightsDeleteAny) == Constants.frightsDeleteAny)
					SDRights	|= Constants.fsdrightDelete;
				if((rights & Constants.frightsEditOwned) == Constants.frightsEditOwned)
					SDRights	|= Constants.fsdrightWriteOwnProperty;
				if((rights & Constants.frightsDeleteOwned) == Constants.frightsDeleteOwned)
					SDRights	|= Constants.fsdrightDeleteOwnItem;
				if((rights & Constants.frightsReadAny) == Constants.frightsReadAny)
					SDRights	|= 0x001200A9;
				if((rights & Constants.frightsReadAny) == Constants.frightsReadAny)
					SDRights	|= Constants.fsdrightViewItem;
			}
			else
			{
				if((rights & Constants.frightsCreateSubfolder) == Constants.frightsCreateSubfolder)
					SDRights	|= Constants.fsdrightCreateContainer;
				if((rights & Constants.frightsOwner) == Constants.frightsOwner)
					SDRights	|= Constants.sdrightsFolderOwner;
				if((rights & Constants.frightsContact) == Constants.frightsContact)
					SDRights	|= Constants.fsdrightContact;
				if((rights & Constants.frightsCreate) == Constants.frightsCreate)
					SDRights	|= Constants.fsdrightCreateItem;
				if((rights & Constants.frightsVisible) == Constants.frightsVisible)
					SDRights	|= 0x001200A9;
				// Read any or owner is enough to grant view item on the folder mask.
				if((rights & (Constants.frightsReadAny | Constants.frightsOwner)) > 0)
					SDRights	|= Constants.fsdrightViewItem;
				if((rights & Constants.frightsVisible) == Constants.frightsVisible)
					SDRights	|= Constants.fsdrightViewItem;
			}
			return SDRights;
		}

		

		/// <summary>
		/// NT4 name of this Entity
		/// </summary>
		public string Name
		{
			get{return nt4name;}
		}

		/// <summary>
		/// The current Role of this Entity in the parent DACL as a string
		/// </summary>
		public string RoleString
		{
			get{
				switch(Role)
				{
					case Roles.Owner: return "Owner";
					case Roles.FolderVisible: return "Folder Visible";
					case Roles.Contributor: return "Contributor";
					case Roles.Reviewer: return "Reviewer";
					case Roles.NonEditingAuthor: return "Non-editing Author";
					case Roles.Author: return "Author";
					case Roles.PublishingAuthor: return "Publishing Author";
					case Roles.Editor: return "Editor";
					case Roles.PublishingEditor: return "Publishing Editor";
					case Roles.None: return "None";
					default: return "Custom";
				}           
			}

			// Accepts the same texts the getter returns, in any case. Custom or any other text
			// throws, and Role stays unchanged.
			set
			{
				switch(value.ToLower())
				{
					case "owner": Role		= Roles.Owner; break;
					case "folder visible": Role		= Roles.FolderVisible; break;
					case "contributor": Role		= Roles.Contributor; break;
					case "reviewer": Role		= Roles.Reviewer; break;
					case "non-editing author": Role		= Roles.NonEditingAuthor; break;
					case "author": Role		= Roles.Author; break;
					case "publishing author": Role		= Roles.PublishingAuthor; break;
					case "editor": Role		= Roles.Editor; break;
					case "publishing editor": Role		= Roles.PublishingEditor; break;
					case "none": Role		= Roles.None; break;
					default: 
                        throw new Exception("Illegal operation - can not set role to Custom"); 
				}
			}
		}

		/// <summary>
		/// The current Role of the Entity as Microsoft Exchange defines the Entity's rights. Can be set.
		/// </summary>
		public Roles Role
		{
			get
			{
                // The getter recomputes the role from the flags on every read, so it always
                // reflects the current rights rather than the last value set.
                role                = UpdateRoleFromRights();
				return role;
			}
			// Each named role overwrites the flags it lists, then the ACE masks are rebuilt from
			// them. Custom throws before any ACE changes.
			set
			{
				//update roles
                if (value == Roles.Owner)
                {
                    //  Allow folder include full rights
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = true;
                    rights[3] = true;
                    // Owner also sets folder contact, which no other role does.
                    rights[4] = true;
                    rights[5] = true;

                    //  Allow item edit all rights
                    rights[6] = true;

                    //  Allow delete all rights
                    rights[8] = true;

                    //  include all subrights too
                    rights[7] = true;
                    rights[9] = true;
                }
                else if (value == Roles.FolderVisible)
                {
                    //  Allow folder visible only
                    rights[0] = false;
                    rights[1] = false;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    // Index 4 (contact) is cleared by every role but Owner, so setting a role
                    // drops a contact flag set earlier.
                    rights[5] = true;

                    //  no write access rights
                    rights[6] = false;
                    rights[8] = false;
                    rights[7] = false;
                    rights[9] = false;
                }
                else if (value == Roles.Contributor)
                {
                    //  Allow folder write access 
                    rights[0] = true;
                    rights[1] = false;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  no write access rights
                    rights[6] = false;
                    rights[8] = false;
                    rights[7] = false;
                    rights[9] = false;
                }
                else if (value == Roles.Reviewer)
                {
                    //  Allow read items
                    rights[0] = false;
                    rights[1] = true;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  no write access rights
                    rights[6] = false;
                    rights[8] = false;
                    rights[7] = false;
                    rights[9] = false;
                }
                else if (value == Roles.NonEditingAuthor)
                {
                    //  Allow write access, read items
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  no more write access 
                    rights[6] = false;

                    // Eall delete items
                    rights[9] = true;

                    // no delete folder write access
                    rights[7] = false;
                    rights[8] = false;
                }
                else if (value == Roles.Author)
                {
                    //  Allow write access, read items
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //   Eall delete items
                    rights[7] = true;
                    rights[9] = true;

                    //  no more write access 
                    rights[6] = false;

                    // no delete folder write access
                    rights[8] = false;
                }
                else if (value == Roles.PublishingAuthor)
                {
                    //  Allow write access, read items
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = true;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  item access  Eall delete items
                    rights[7] = true;
                    rights[9] = true;

                    //  no more write access 
                    rights[6] = false;
                    rights[8] = false;
                }
                else if (value == Roles.Editor)
                {
                    //  Allow write access, read items
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  item access  Eall delete items
                    rights[6] = true;
                    rights[8] = true;
                    rights[7] = true;
                    rights[9] = true;
                }
                else if (value == Roles.PublishingEditor)
                {
                    //  Allow write access, read items
                    rights[0] = true;
                    rights[1] = true;
                    rights[2] = true;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = true;

                    //  item access  Eall delete items
                    rights[6] = true;
                    rights[8] = true;

                    rights[7] = true;
                    rights[9] = true;

                }
                else if (value == Roles.None)
                {
                    //  Allow no acccess
                    rights[0] = false;
                    rights[1] = false;
                    rights[2] = false;
                    rights[3] = false;
                    rights[4] = false;
                    rights[5] = false;
                    //  item rights
                    rights[6] = false;
                    rights[8] = false;
                    rights[7] = false;
                    rights[9] = false;
                }
                else
                    throw (
                        new Exception("Illegal operation - can not set role to Custom"));

			    role						= value;
			    // The masks are rebuilt from the flags, so the role setter rewrites the ACEs
			    // immediately.
			    UpdateMasksFromRights();
			}

		}
		#region Rights
		/// <summary>
		/// remove masks/aces
		/// </summary>
		internal void RemoveTheseAces()
		{
			//clean the ACL's folder
			int		index;
			for(index = 0; index < parentEntityColl.ParentDACL.effectiveAceList.Count;index++)
			{
				ACE	ace = (ACE)parentEntityColl.ParentDACL.effectiveAceList[index];
				if(ace.Sid == this.sid)
				{
					//clean
					parentEntityColl.ParentDACL.effectiveAceList.RemoveAt(index);
					// Steps back after RemoveAt so the element that moved into this slot is
					// checked too.
					index--;
				}
			}
			//clean the ACL's subfolders
			for(index = 0; index < parentEntityColl.ParentDACL.subcontainerAceList.Count;index++)
			{
				ACE	ace = (ACE)parentEntityColl.ParentDACL.subcontainerAceList[index];
				if(ace.Sid == this.sid)
				{
					//clean
					parentEntityColl.ParentDACL.subcontainerAceList.RemoveAt(index);
					index--;
				}
			}
			//clean the ACL's messages
			for(index = 0; index < parentEntityColl.ParentDACL.subitemAceList.Count;index++)
			{
				ACE	ace = (ACE)parentEntityColl.ParentDACL.subitemAceList[index];
				if(ace.Sid == this.sid)
				{
					//clean
					parentEntityColl.ParentDACL.subitemAceList.RemoveAt(index);
					index--;
				}
			}
		}
		#endregion

		#region public properties and operations



		/// <summary>
		/// This Entity's SID
		/// </summary>
		public string Sid
		{ 
			get
			{return sid;}
		}


		/// <summary>
		/// This Entitiy's type
		/// </summary>
		public Types Type
		{
			get{return type;}
		}

        /// <summary>
        /// An array of bools represnetring the rights of this Entity
        /// </summary>
        internal bool[] Rights
        {
            get { return rights; }
            set
            {
                // Replaces the whole array by reference and rebuilds the ACEs; the array needs at
                // least ten entries.
                rights          = value;
            UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to create items
        /// </summary>
        public bool hasCreateItems
        {
            get { return rights[0]; }
            set
            {
                rights[0]		= value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to read items
        /// </summary>
        public bool hasReadItems
        {
            get { return rights[1]; }
            set
            {
                rights[1]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to create subfolders
        /// </summary>
        public bool hasCreateSubfolders
        {
            get { return rights[2]; }
            set
            {
                rights[2]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has FolderOwner rights
        /// </summary>
        public bool hasFolderOwner
        {
            get { return rights[3]; }
            set
            {
                rights[3]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has FolderContact rights
        /// </summary>
        public bool hasFolderContact
        {
            get { return rights[4]; }
            set
            {
                rights[4]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to open and view the folder
        /// </summary>
        public bool hasFolderVisible
        {
            get { return rights[5]; }
            set
            {
                rights[5]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to edit all items
        /// </summary>
        public bool hasEditAll
        {
            get { return rights[6]; }
            set
            {
                rights[6]       = value;
                // Edit all implies edit own; clearing edit all leaves edit own as it was.
                if (rights[6])
                    rights[7]   = true;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to edit only items he has created him/herself
        /// </summary>
        public bool hasEditOwn
        {
            get { return rights[7]; }
            set
            {
                rights[7]       = value;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to delete all items
        /// </summary>
        public bool hasDeleteAll
        {
            get { return rights[8]; }
            set
            {
                rights[8]       = value;
                // Delete all implies delete own; clearing delete all leaves delete own as it was.
                if (rights[8])
                    rights[9]   = true;
                UpdateMasksFromRights();
            }
        }

        /// <summary>
        /// Whether this Entity has right to delete only items he has created him/herself
        /// </summary>
        public bool hasDeleteOwn
        {
            get { return rights[9]; }
            set
            {
                rights[9]       = value;
                UpdateMasksFromRights();
            }
        }
	
		#endregion

		#region enums
		
		/// <summary>
		/// Rights this Entity can have assigned
		/// </summary>
		public enum Roles
		{
			/// <summary>
			/// Owner
			/// </summary>
			Owner,

			/// <summary>
			/// Can open folder and view it, but not its content
			/// </summary>
			FolderVisible,

			/// <summary>
			/// Can open folder and view it, and create new items
			/// </summary>
			Contributor,

			/// <summary>
			/// Can open folder and view it, and read items
			/// </summary>
			Reviewer,

			/// <summary>
			/// Can open folder and view it, and create new items, but also create and read its own items
			/// </summary>
			NonEditingAuthor,

			/// <summary>
			/// Can open folder and view it, and create new items, edit and read its own items
			/// </summary>
			Author,

			/// <summary>
			/// Can open folder and view it, create new items, edit and read its own items and create subfolders
			/// </summary>
			PublishingAuthor,

			/// <summary>
			/// Can open folder and view it, create new items, edit and delete all items
			/// </summary>
			Editor,

			/// <summary>
			/// Can open folder and view it, create new items and subfolders, edit and delete all items
			/// </summary>
			PublishingEditor,

			/// <summary>
			/// Can do nothing
			/// </summary>
			None,

			/// <summary>
			/// Role can't be described by any of the above roles
			/// </summary>
			Custom
		}

		/// <summary>
		/// Entity types
		/// </summary>
		public enum Types
		{
			/// <summary>
			/// User
			/// </summary>
			User,

			/// <summary>
			/// Group
			/// </summary>
			Group,

			/// <summary>
			/// A local alias, or deleted object
			/// </summary>
			Alias,

			/// <summary>
			/// A well known group
			/// </summary>
			WellKnownGroup,

            /// <summary>
            /// Unknown, or anonymous
            /// </summary>
			Unknown
		}

		#endregion
		/// <summary>
		/// Resolves a binary SID to account and domain names; the last argument returns the account
		/// type tested in the SID constructor.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint="LookupAccountSid", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern bool LookupAccountSid(
			string lpSystemName,
			IntPtr Sid, 
			[Out] StringBuilder name,
			ref int cbName,
			[Out] StringBuilder ReferencedDomainName,
			ref int cbReferencedDomainName,
			out int use);

    }
}
