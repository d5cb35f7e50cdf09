using System;
using System.Collections;

namespace obteren.e2kfdacl
{
	/// <summary>
	///  A simple enumerable collection of Entity objects, with indexer.
	/// </summary>
	public class EntityCollection : IEnumerable, IEnumerator 
	{
		#region Class Variables
		/// <summary>
		/// Back link to the owning DACL. InsertAces writes into its three ACE lists, so it must be
		/// set before any entity is inserted.
		/// </summary>
		internal ExchFolderDACL ParentDACL = null;
		internal ArrayList entities = new ArrayList();
		
		//needed to implement the IEnumerator interface
		private int pos = -1;
		#endregion

		#region Constructors
		/// <summary>
		///  Constructs an empty entity collection, with a link to the parent DACL.
		/// </summary>
		/// <param name="DACL"></param>
		internal EntityCollection (ExchFolderDACL DACL)
		{
			this.ParentDACL = DACL;
		}
		#endregion
		
		#region Class accessors.
		/// <summary>
		/// Indexer returns an entity in the collection by its index position.
		/// </summary>
		public Entity this[int index] 
		{
			get
			{
				return (Entity)entities[index];
			}
		}
		#endregion
		#region Data Mutators
		/// <summary>
		/// Internal method that supports ACL object construction. Creates ACE-like objects.
		/// </summary>
		/// <param name="entity"></param>
		internal void Insert (Entity entity)
		{
			// Entities of Unknown type are dropped without a word: they get no list entry and no
			// ACEs.
			if (entity.Type != Entity.Types.Unknown)
			{
				InsertAces(entity);
				entities.Add(entity);
// Every insert shifts positions in the ACE lists, so the mask pointers of all entities are
// recomputed after each one.
ParentDACL.UpdateMaskPointers();
}
}

		/// <summary>
		/// Add an entity to the DACL, and referring collections.
		/// </summary>
		/// <param name="objectSid"></param>
		public Entity AddNewEntity (string objectSid)
		{
			// Complain if the entity is already added.
			for (int i=0; i<this.Count; i++)
			{
				// Duplicates are matched by exact, case-sensitive string comparison of the SID
				// text.
				if (this[i].Sid == objectSid)
				{
					throw new Exception
						("Could not add new entity to the DACL. "
						+ "This entity is already present.");
				}
}
Entity entity = new Entity(objectSid);
InsertAces(entity);
entities.Add(entity);
// Same order as Insert: the ACEs are placed, then the entity goes into the list, then the pointers
// are refreshed.
ParentDACL.UpdateMaskPointers();
return entity;
}

		/// <summary>
		/// This supports the entity insertion and ACL construction.  It populates the
		/// Object and ContainerInheritor ACL object members of the parent DACL, 
		/// inserting the entity ACE into the appropriate list (except for users, which are 
		/// handled right here).
		/// </summary>
		/// <param name="entity"></param>
		internal void InsertAces (Entity entity)
		{
			// Give a reference back to this collection from the appropriate entity.
			entity.parentEntityColl = this;

			//Temporary variables
			int index;

			// Users come first in tables with ACL type sort.
			if (entity.Type == Entity.Types.User)
			{
				// Each list gets the false entry at 0 first and then the true entry at 0. Each
				// list therefore starts with the true entry at 0 and the false entry at 1.
				this.ParentDACL.effectiveAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				this.ParentDACL.effectiveAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				this.ParentDACL.subcontainerAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				this.ParentDACL.subcontainerAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				this.ParentDACL.subitemAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				this.ParentDACL.subitemAceList.Insert(0,
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				
				//set the user maskPointers
				// These are the positions of the entity's two entries in each of the three lists.
				// For example, {0,1,0,1,0,1} means positions 0 and 1 in the effective,
				// subcontainer and subitem lists.
				entity.maskPointers = new int[]{0,1,0,1,0,1};
			}
			else if (entity.Type == Entity.Types.Group || entity.Type == Entity.Types.Alias)
			{
				// Groupish entities vanish after first deny group, before EO.

				// Find first deny group, if any.
				index = -1;
				// The true entry goes just before the first group or alias entry whose IsDeny is
				// set. This keeps the new entry ahead of the existing deny group entries.
				for (int i = 0; i < this.ParentDACL.effectiveAceList.Count; i++)
				{
					ACE tmpAce = (ACE)this.ParentDACL.effectiveAceList[i];
					if (tmpAce.Type == Entity.Types.Group   ||
					    tmpAce.Type == Entity.Types.Alias     )
					{
						if (tmpAce.IsDeny)
						{
							index = i;
							break;
						}
					}
				}

				// Otherwise find the everyone entry.
				if (index < 0)
				{
					// If there are no deny group entries, the true entry goes before the S-1-1-0
					// entry instead.
					for (int i = 0; i < this.ParentDACL.effectiveAceList.Count; i++)
					{
						ACE tmpAce = (ACE)this.ParentDACL.effectiveAceList[i];
						if (tmpAce.Sid == "S-1-1-0")
						{
							index = i;
							break;
						}
					}
				}

				// If the everyone entry wasn't found, just add at the end.
				if (index < 0)
					this.ParentDACL.effectiveAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				else
					this.ParentDACL.effectiveAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));

				// Now find the everyone entry to add our entity before it.  Except
				//  that if it wasn't found (unlikely), just add at the end.
				index = -1;
				// The search starts again because the insert above moved every later entry down by
				// one. The false entry then lands just before S-1-1-0, after any deny group
				// entries.
				for (int i = 0; i < this.ParentDACL.effectiveAceList.Count; i++)
				{
					ACE tmpAce = (ACE)this.ParentDACL.effectiveAceList[i];
					if (tmpAce.Sid == "S-1-1-0")
					{
						index = i;
						break;
					}
				}
				if (index < 0)
					this.ParentDACL.effectiveAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				else
					this.ParentDACL.effectiveAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));


				// Repeat for containerscope.
				index = -1;
				// Same placement rules as for the effective list, applied to the subcontainer
				// list.
				for (int i = 0; i < this.ParentDACL.subcontainerAceList.Count; i++)
				{
					ACE tmpAce = (ACE)this.ParentDACL.subcontainerAceList[i];
					if (tmpAce.Type == Entity.Types.Group   ||
					    tmpAce.Type == Entity.Types.Alias     )
					{
						if (tmpAce.IsDeny)
						{
							index = i;
							break;
						}
					}
				}

				if (index < 0)
				{
					for (int i = 0; i < this.ParentDACL.subcontainerAceList.Count; i++)
					{
						ACE tmpAce =
							(ACE)this.ParentDACL.subcontainerAceList[i];
						if (tmpAce.Sid == "S-1-1-0")
						{
							index = i;
							break;
						}
					}
				}

				if (index < 0)
					this.ParentDACL.subcontainerAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				else
					this.ParentDACL.subcontainerAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));

				// Search again here too, since the insert above shifted the indices.
				index = -1;
				for (int i = 0; i < this.ParentDACL.subcontainerAceList.Count; i++)
				{
					ACE tmpAce =
						(ACE)this.ParentDACL.subcontainerAceList[i];
					if (tmpAce.Sid == "S-1-1-0")
					{
						index = i;
						break;
					}
				}
				if (index < 0)
					this.ParentDACL.subcontainerAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				else
					this.ParentDACL.subcontainerAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));


                // Finally, for itemscope.
				index = -1;
				// Same placement rules, applied to the subitem list.
				for (int i = 0; i < this.ParentDACL.subitemAceList.Count; i++)
				{
					ACE tmpAce = (ACE)this.ParentDACL.subitemAceList[i];
					if (tmpAce.Type == Entity.Types.Group   ||
					    tmpAce.Type == Entity.Types.Alias     )
					{
						if (tmpAce.IsDeny)
						{
							index = i;
							break;
						}
					}
				}

				if (index < 0)
				{
					for (int i = 0; i < this.ParentDACL.subitemAceList.Count; i++)
					{
						ACE tmpAce =
							(ACE)this.ParentDACL.subitemAceList[i];
						if (tmpAce.Sid == "S-1-1-0")
						{
							index = i;
							break;
						}
					}
				}

				if (index < 0)
					this.ParentDACL.subitemAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				else
					this.ParentDACL.subitemAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));

				// Search again after the insert, as in the lists above.
				index = -1;
				for (int i = 0; i < this.ParentDACL.subitemAceList.Count; i++)
				{
					ACE tmpAce =
						(ACE)this.ParentDACL.subitemAceList[i];
					if (tmpAce.Sid == "S-1-1-0")
					{
						index = i;
						break;
					}
				}
				if (index < 0)
					this.ParentDACL.subitemAceList.Add(
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
				else
					this.ParentDACL.subitemAceList.Insert(index,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
			}
			// Otherwise, if the SID is EO, EO begins an unhideable segment.
			else if (entity.Sid == "S-1-1-0")
			{// Add at the end of all 3 lists
				// This branch adds only the true entry to each list, appending it at the end.
				this.ParentDACL.effectiveAceList.Add(
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				this.ParentDACL.subcontainerAceList.Add(
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				this.ParentDACL.subitemAceList.Add(
					new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
			}
			// Otherwise, if the SID is Anonymous, this is inserted
			// after the user ACEs in all lists.
			else if (entity.Sid == "S-1-5-7")
			{
				// Find the index of the last user ACE.
				index = -1;
				// This loop records the last User entry, not the first, so the new pair follows
				// all User entries.
				for (int i = 0;
					i < this.ParentDACL.effectiveAceList.Count;
					i++)
				{
					ACE tmpAce = (ACE)(
						this.ParentDACL.effectiveAceList[i]);
					if (tmpAce.Type == Entity.Types.User)
						index = i;
				}

				// If we found some user ACEs, insert the Anonymous ACEs after.
				if (index > 0)
				{
					// The false entry goes in first and the true entry is then inserted at the
					// same index. The final order is User entries, then true, then false.
					this.ParentDACL.effectiveAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.effectiveAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}
				else // If we didn't find users some place weird, just
					 // insert into the head of the list anyway.
				{
					// Inserting false and then true at 0 puts the pair at the head of the list in
					// the order true, false.
					this.ParentDACL.effectiveAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.effectiveAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}
				
				// Repeat for C.
				index = -1;
				// Same placement rules as the effective list, applied to the subcontainer list.
				for (int i = 0;
					i < this.ParentDACL.subcontainerAceList.Count;
					i++)
				{
					ACE tmpAce = (ACE)(
						this.ParentDACL.subcontainerAceList[i]);
					if (tmpAce.Type == Entity.Types.User)
						index = i;
				}

				if (index > 0)
				{
					this.ParentDACL.subcontainerAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.subcontainerAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}
				else
				{
					this.ParentDACL.subcontainerAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.subcontainerAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}

				// Repeat for I.
				index = -1;
				// Same placement rules, applied to the subitem list.
				for (int i = 0;
					i < this.ParentDACL.subitemAceList.Count;
					i++)
				{
					ACE tmpAce = (ACE)(
						this.ParentDACL.subitemAceList[i]);
					if (tmpAce.Type == Entity.Types.User)
						index = i;
				}

				if (index > 0)
				{
					this.ParentDACL.subitemAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.subitemAceList.Insert(index+1,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}
				else
				{
					this.ParentDACL.subitemAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, false));
					this.ParentDACL.subitemAceList.Insert(0,
						new ACE(entity.Sid, 0, entity.Type, entity.Name, true));
				}
			}
			// An wasn't a group, isn't EO, isn't Anonymous, and SIDs should
			// be unique in the DACL - so this case should never talk to
			// us.  I break it out separately to provide an error for
			// debugging these routines if need be.  Or for future DACL
			// modification efforts to construct them in memory rather than
			// parsing from EMS.
			else
				throw new Exception (
					"Undetermined entity type could not be inserted. Type: "
					+ entity.Type +". SID: "+ entity.Sid);
		}
		#endregion Data Mutators

		#region IEnumerable and IEnumerator implementations
		/// <summary>
		///  Needed for IEnumerable implementation.
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator()
		{
			// Resetting here lets each new foreach start from the first entity, but it also
			// restarts any enumeration already in progress on this instance.
			this.pos = -1;
			return this;
		}

		/// <summary>
		///  Needed for IEnumerable implementation.
		/// </summary>
		/// <returns></returns>
		public bool MoveNext()
		{
			// The position stops at the last index, Count - 1. Once that is reached, every further
			// call returns false until Reset.
			if (this.pos < this.entities.Count - 1)
			{
				this.pos++;
				return true;
			}
			else
				return false;
		}

		/// <summary>
		///  Needed for IEnumerable implementation.
		/// </summary>
		public void Reset()
		{
			this.pos = -1;
		}

		/// <summary>
		///  Needed for IEnumerable implementation.
		/// </summary>
		/// <returns></returns>
		public object Current
		{
			get
			{
				// Reading this before MoveNext, while the position is still -1, throws from the
				// ArrayList indexer.
				return this.entities[pos];
			}
		}

		/// <summary>
		///  Number of entities in the collection.
		/// </summary>
		/// <returns></returns>
		public int Count
		{
			get
			{
				return this.entities.Count;
			}
		}
	}
	#endregion
}
