/*
 * xUnit tests that load folder.xml from the build output into ExchFolderDACL, change its entities
 * through roles, rights, deletion and adding, and check the results against the descriptor as it
 * would be saved. Load builds a fresh DACL for every test, so the tests share no state. Aces reads
 * the SecurityDescriptor property, which rewrites the three list elements from the ACE lists, and
 * flattens one list into "allow|deny SID mask" strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using obteren.e2kfdacl;
using Xunit;

namespace obteren.e2kfdacl.Tests
{
	/// <summary>
	/// Jobs on folder.xml: alice (Reviewer), bob (masks 1200a9, no deny entries), Anonymous (None),
	/// the group staff (Author), Everyone (Folder Visible) and an inherited deleted account.
	/// Adding reads accounts.txt through the advapi32 stand-in (E2KFDACL_ACCOUNTS).
	/// </summary>
	public class ExchFolderDACLTests
	{
		/// <summary>
		/// SIDs of fixture entities. The inherited deleted account, S-1-5-21-1-2-3-1999, is written
		/// inline where it is needed.
		/// </summary>
		const string Alice = "S-1-5-21-1-2-3-1001", Bob = "S-1-5-21-1-2-3-1002", Staff = "S-1-5-21-1-2-3-1100";
		const string Everyone = "S-1-1-0", Anonymous = "S-1-5-7";
		/// <summary>
		/// The three list elements, in the order ExchFolderDACL reads them; the tests use index 0
		/// for the effective list and index 2 for the subitem list.
		/// </summary>
		static readonly string[] Lists = { "effective_aces", "subcontainer_inheritable_aces", "subitem_inheritable_aces" };

		static ExchFolderDACL Load()
		{
			return new ExchFolderDACL(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "folder.xml")));
		}

		/// <summary>
		/// Linear search by SID that returns null when no entity matches, which the deletion test
		/// relies on.
		/// </summary>
		static Entity Find(ExchFolderDACL dacl, string sid)
		{
			for (int i = 0; i < dacl.Entities.Count; i++)
				if (dacl.Entities[i].Sid == sid)
					return dacl.Entities[i];
			return null;
		}

		/// <summary>One list of the saved descriptor as "allow|deny SID mask" lines.</summary>
		static string[] Aces(ExchFolderDACL dacl, string list)
		{
			// Every call reserialises the whole descriptor, so each assertion sees the current ACE
			// lists. Masks appear as written back: lowercase hex without padding, so a zero mask
			// reads "0".
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(dacl.SecurityDescriptor);
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("S", "http://schemas.microsoft.com/security/");
			return doc.SelectNodes("//S:dacl/S:" + list + "/*", ns).Cast<XmlNode>().Select(n =>
				(n.LocalName == "access_allowed_ace" ? "allow " : "deny ")
				+ n.SelectSingleNode("S:sid/S:string_sid", ns).InnerText + " "
				+ n.SelectSingleNode("S:access_mask", ns).InnerText).ToArray();
		}

		[Fact]
		public void LoadListsEntitiesWithTypesAndRoles()
		{
			ExchFolderDACL dacl = Load();
			List<string> seen = new List<string>();
			foreach (Entity entity in dacl.Entities)
				seen.Add(entity.Sid + " " + entity.Name + " " + entity.Type + " " + entity.RoleString);

			// One entity per distinct SID, in order of first appearance. The deleted account has
			// no name, and a null Name concatenates as empty, which leaves two spaces in its line.
			Assert.Equal(6, dacl.Entities.Count);
			Assert.Equal(new[] {
				Alice + @" DOM\alice User Reviewer",
				Bob + @" DOM\bob User Reviewer",
				Anonymous + @" NT AUTHORITY\ANONYMOUS LOGON WellKnownGroup None",
				Staff + @" DOM\staff Group Author",
				Everyone + @" \Everyone WellKnownGroup Folder Visible",
				"S-1-5-21-1-2-3-1999  Unknown Folder Visible" }, seen);
			// Rights flags are derived from the masks on load: a Reviewer can read items but
			// cannot create them.
			Assert.True(dacl.Entities[0].hasReadItems && ! dacl.Entities[0].hasCreateItems);
		}

		[Fact]
		public void SettingRolesWritesRuleMasksWhereTheTypeBelongs()
		{
			ExchFolderDACL dacl = Load();
			Entity bob = Find(dacl, Bob);
			// Lowercase "editor" is accepted and later reads back as "Editor". In the expected
			// effective list Bob's allow and deny pair now comes ahead of Alice's.
			bob.RoleString = "editor";
			Find(dacl, Staff).Role = Entity.Roles.Reviewer;

			string[] effective = Aces(dacl, Lists[0]);
			Assert.Equal(new[] {
				"allow " + Bob + " 1208ab", "deny " + Bob + " dc914",
				"allow " + Alice + " 1208a9", "deny " + Alice + " dc916",
				"allow " + Anonymous + " 0", "deny " + Anonymous + " 1fc9bf",
				"allow " + Staff + " 1208a9", "deny " + Staff + " dc916",
				"allow " + Everyone + " 1208a9", "allow S-1-5-21-1-2-3-1999 1208a9" }, effective);
			// The subcontainer list must equal the effective list except for its last entry, which
			// is the deleted account's.
			Assert.Equal(effective.Take(9), Aces(dacl, Lists[1]));
			// The subitem list carries different masks for the same roles. Staff's pair sits at
			// positions 6 and 7.
			Assert.Equal(new[] { "allow " + Bob + " 1f0fbf", "deny " + Bob + " 0" }, Aces(dacl, Lists[2]).Take(2));
			Assert.Equal(new[] { "allow " + Staff + " 1208a9", "deny " + Staff + " 1f0716" }, Aces(dacl, Lists[2]).Skip(6).Take(2));

			// Custom and unknown role names are refused with a plain Exception, and the failed
			// sets leave Bob as Editor.
			Assert.Throws<Exception>(() => bob.RoleString = "Custom");
			Assert.Throws<Exception>(() => bob.RoleString = "Boss");
			Assert.Throws<Exception>(() => bob.Role = Entity.Roles.Custom);
			Assert.Equal("Editor", bob.RoleString);
		}

		[Fact]
		public void SettingRightsChangesMasksAndRole()
		{
			ExchFolderDACL dacl = Load();
			Entity alice = Find(dacl, Alice);
			// Setting one right also sets a dependent right. Masks that match no role make the
			// role Custom.
			alice.hasEditAll = true;
			Assert.True(alice.hasEditOwn);
			Assert.Equal(Entity.Roles.Custom, alice.Role);

			// After create and delete-all are added, the masks equal the Editor masks that
			// RoleString "editor" wrote in the roles test.
			alice.hasCreateItems = true;
			alice.hasDeleteAll = true;
			Assert.True(alice.hasDeleteOwn);
			Assert.Equal(Entity.Roles.Editor, alice.Role);
			Assert.Equal("allow " + Alice + " 1208ab", Aces(dacl, Lists[0])[0]);
			Assert.Equal("allow " + Alice + " 1f0fbf", Aces(dacl, Lists[2])[0]);
		}

		[Fact]
		public void DeleteRemovesOnlyThatEntitysAces()
		{
			ExchFolderDACL dacl = Load();
			string[][] before = Lists.Select(list => Aces(dacl, list)).ToArray();
			// Other entries keep their order after the deletion. Everyone's role must still be
			// read correctly once the ACE indices have shifted.
			Find(dacl, Staff).Delete();

			Assert.Equal(5, dacl.Entities.Count);
			Assert.Null(Find(dacl, Staff));
			for (int i = 0; i < Lists.Length; i++)
				Assert.Equal(before[i].Where(ace => ! ace.Contains(Staff)), Aces(dacl, Lists[i]));
			Assert.True(Find(dacl, Everyone).MasksAreValid);
			Assert.Equal(Entity.Roles.FolderVisible, Find(dacl, Everyone).Role);
		}

		[Fact]
		public void RepairRoleSetsTheRoleOfAKnownMaskPair()
		{
			ExchFolderDACL dacl = Load();
			Entity bob = Find(dacl, Bob);
			// Bob's allow-only pair matches no role. RepairRole settles on Reviewer and writes the
			// full pair, including a deny entry.
			bob.RepairRole();

			Assert.Equal(Entity.Roles.Reviewer, bob.Role);
			Assert.Equal(new[] { "allow " + Bob + " 1208a9", "deny " + Bob + " dc916" }, Aces(dacl, Lists[0]).Take(2));

			// Author's pair: folder 1200ab, items 1206a9 (read, edit own, delete own).
			string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "folder.xml"));
			// The +8 skips the eight characters of ">1200a9<". The last occurrence becomes
			// ">1206a9<" and every remaining one becomes ">1200ab<".
			int item = xml.LastIndexOf(">1200a9<");
			bob = Find(new ExchFolderDACL((xml.Substring(0, item) + ">1206a9<" + xml.Substring(item + 8)).Replace(">1200a9<", ">1200ab<")), Bob);
			bob.RepairRole();
			Assert.Equal(Entity.Roles.Author, bob.Role);
			Assert.True(bob.MasksAreValid);
		}

		[Fact]
		public void MasksAreValidOnlyForMasksTheRulesProduce()
		{
			ExchFolderDACL dacl = Load();
			Entity bob = Find(dacl, Bob);
			// Bob's masks alone are not valid. Everyone is valid with only an allow entry.
			Assert.False(bob.MasksAreValid);
			Assert.True(Find(dacl, Alice).MasksAreValid);
			Assert.True(Find(dacl, Everyone).MasksAreValid);

			bob.Role = Entity.Roles.Reviewer;
			Assert.True(bob.MasksAreValid);
		}

		[Fact]
		public void SaveAndLoadAgainKeepsEntitiesAndMasks()
		{
			ExchFolderDACL dacl = Load();
			Find(dacl, Staff).Role = Entity.Roles.PublishingEditor;
			string saved = dacl.SecurityDescriptor;
			ExchFolderDACL again = new ExchFolderDACL(saved);

			// Equal text shows that write, read and write again is stable. The inherited attribute
			// survives the round trip.
			Assert.Equal(saved, again.SecurityDescriptor);
			Assert.Contains("inherited=\"1\"", saved);
			Assert.Equal(Entity.Roles.PublishingEditor, Find(again, Staff).Role);
			Assert.Equal(dacl.Entities.Cast<Entity>().Select(e => e.Sid + e.Name + e.Type + e.Role),
				again.Entities.Cast<Entity>().Select(e => e.Sid + e.Name + e.Type + e.Role));
		}

		/// <summary>
		/// Covers every role except Custom. Each role is written to Alice and read back through a
		/// new ExchFolderDACL built from the saved text.
		/// </summary>
		[Theory]
		[InlineData(Entity.Roles.Owner)]
		[InlineData(Entity.Roles.FolderVisible)]
		[InlineData(Entity.Roles.Contributor)]
		[InlineData(Entity.Roles.Reviewer)]
		[InlineData(Entity.Roles.NonEditingAuthor)]
		[InlineData(Entity.Roles.Author)]
		[InlineData(Entity.Roles.PublishingAuthor)]
		[InlineData(Entity.Roles.Editor)]
		[InlineData(Entity.Roles.PublishingEditor)]
		[InlineData(Entity.Roles.None)]
		public void EveryRoleReadsBackFromTheMasksItWrites(Entity.Roles role)
		{
			ExchFolderDACL dacl = Load();
			Find(dacl, Alice).Role = role;
			Entity alice = Find(new ExchFolderDACL(dacl.SecurityDescriptor), Alice);

			Assert.Equal(role, alice.Role);
			Assert.True(alice.MasksAreValid);
		}

		[Fact]
		public void AddedUserGoesFirstInEveryList()
		{
			ExchFolderDACL dacl = Load();
			// AddNewEntity resolves the name and type through the accounts lookup. It puts a
			// zero-mask allow and deny pair at the head of every list.
			Entity carol = dacl.Entities.AddNewEntity("S-1-5-21-1-2-3-1003");
			Assert.Equal(@"DOM\carol", carol.Name);
			Assert.Equal(Entity.Types.User, carol.Type);
			foreach (string list in Lists)
				Assert.Equal(new[] { "allow " + carol.Sid + " 0", "deny " + carol.Sid + " 0" }, Aces(dacl, list).Take(2));

			carol.RoleString = "Author";
			Assert.Equal("allow " + carol.Sid + " 120ea9", Aces(dacl, Lists[2])[0]);
		}

		[Fact]
		public void AddedGroupsEveryoneAndAnonymousGoWhereTheirTypeBelongs()
		{
			ExchFolderDACL dacl = Load();
			// S-1-5-32-545 resolves to Alias. In the expected order, its allow entry follows
			// Staff's allow and its deny entry follows Staff's deny. Re-added Anonymous lands
			// after Bob, and re-added Everyone lands last, exactly once.
			Entity users = dacl.Entities.AddNewEntity("S-1-5-32-545");
			Assert.Equal(Entity.Types.Alias, users.Type);
			Find(dacl, Everyone).Delete();
			Find(dacl, Anonymous).Delete();
			dacl.Entities.AddNewEntity(Everyone);
			dacl.Entities.AddNewEntity(Anonymous);

			foreach (string list in Lists)
			{
				string[] aces = Aces(dacl, list).Select(ace => ace.Substring(0, ace.LastIndexOf(' '))).ToArray();
				Assert.Equal(new[] {
					"allow " + Alice, "deny " + Alice, "allow " + Bob,
					"allow " + Anonymous, "deny " + Anonymous,
					"allow " + Staff, "allow " + users.Sid, "deny " + Staff, "deny " + users.Sid },
					aces.Take(9));
				Assert.Equal("allow " + Everyone, aces.Last());
				Assert.Single(aces, "allow " + Everyone);
			}
		}

		[Fact]
		public void AddingRefusesPresentUnknownDeletedAndUnplaceableAccounts()
		{
			ExchFolderDACL dacl = Load();
			// Each refusal throws a plain Exception. The repeated S-1-5-18 call and the final
			// count of six show that a failed add leaves no entity behind.
			Assert.Contains("already present", Assert.Throws<Exception>(() => dacl.Entities.AddNewEntity(Alice)).Message);
			Assert.Contains("LookupAccountSid failed",
				Assert.Throws<Exception>(() => dacl.Entities.AddNewEntity("S-1-5-21-1-2-3-4242")).Message);
			Assert.Equal("Unsupported object type.",
				Assert.Throws<Exception>(() => dacl.Entities.AddNewEntity("S-1-5-21-1-2-3-1998")).Message);
			Assert.Contains("Undetermined entity type",
				Assert.Throws<Exception>(() => dacl.Entities.AddNewEntity("S-1-5-18")).Message);
			Assert.Contains("Undetermined entity type",
				Assert.Throws<Exception>(() => dacl.Entities.AddNewEntity("S-1-5-18")).Message);
			Assert.Equal(6, dacl.Entities.Count);
		}
	}
}
