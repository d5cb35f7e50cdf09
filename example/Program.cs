using System;
using System.IO;
using System.Xml;
using obteren.e2kfdacl;

namespace obteren.e2kfdacl.Example
{
	/// <summary>
	/// Loads a folder's XML security descriptor, prints its entities, sets the roles given as
	/// SID ROLE pairs (adding the entities the DACL lacks) and prints the entities and the
	/// descriptor again.
	/// Usage: example DESCRIPTOR.xml [SID ROLE]...
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			ExchFolderDACL dacl = new ExchFolderDACL(File.ReadAllText(args[0]));
			Print(dacl);

			for (int i = 1; i + 1 < args.Length; i += 2)
			{
				Entity entity = null;
				foreach (Entity candidate in dacl.Entities)
				{
					if (candidate.Sid == args[i])
						entity = candidate;
				}
				if (entity == null)
					entity = dacl.Entities.AddNewEntity(args[i]);
				entity.RoleString = args[i + 1];
			}

			Console.WriteLine();
			Print(dacl);
			Console.WriteLine();
			XmlDocument saved = new XmlDocument();
			saved.LoadXml(dacl.SecurityDescriptor);
			saved.Save(Console.Out);
			Console.WriteLine();
		}

		static void Print(ExchFolderDACL dacl)
		{
			foreach (Entity entity in dacl.Entities)
				Console.WriteLine("{0,-32} {1,-22} {2,-15} {3}", entity.Name, entity.Sid, entity.Type, entity.RoleString);
		}
	}
}
