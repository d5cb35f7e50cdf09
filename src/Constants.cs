namespace obteren.e2kfdacl
{
	/// <summary>
	/// Internal constants
	/// </summary>
#if ! SwigWrapper
	internal abstract class Constants
#else
	public abstract class Constants
#endif
	{
		public const int frightsReadAny  			= 1;
		public const int frightsCreate 				= 2;
		public const int frightsEditOwned  			= 8;
		public const int frightsDeleteOwned			= 16;
		public const int frightsEditAny				= 32;
		public const int frightsDeleteAny			= 64;
		public const int frightsCreateSubfolder		= 128;
		public const int frightsOwner              = 256;       
		public const int frightsContact            = 512;       
		public const int frightsVisible				= 1024;

		public const int rightsNone					= 0 ;    //  No rights for this user.
		public const int rightsReadOnly             = 1 ;    //  Read only rights
		public const int rightsReadWrite      		= 33 ;   //  Read and Write rights
		public const int rightsAll					= 0x5FB; // All rights 


		//*************** new constants ***********
        public const int fsdrightReadBody           = 0x00000001;
        public const int fsdrightListContents       = 0x00000001;
        public const int fsdrightWriteBody          = 0x00000002;
        public const int fsdrightCreateItem         = 0x00000002;
        public const int fsdrightAppendMsg          = 0x00000004;
        public const int fsdrightCreateContainer    = 0x00000004;
        public const int fsdrightReadProperty       = 0x00000008;
        public const int fsdrightWriteProperty      = 0x00000010;
        public const int fsdrightExecute            = 0x00000020;
        public const int fsdrightReserved1          = 0x00000040;
        public const int fsdrightReadAttributes     = 0x00000080;
        public const int fsdrightWriteAttributes    = 0x00000100;
        public const int fsdrightWriteOwnProperty   = 0x00000200;
        public const int fsdrightDeleteOwnItem      = 0x00000400;
        public const int fsdrightViewItem           = 0x00000800;

        public const int fsdrightOwner              = 0x00004000;
        public const int fsdrightContact            = 0x00008000;

        public const int fsdrightWriteSD            = 0x00040000;

        public const int fsdrightDelete             = 0x00010000;
        public const int fsdrightWriteOwner         = 0x00080000;
        public const int fsdrightReadControl        = 0x00020000;
        public const int fsdrightSynchronize        = 0x00100000;

        public const int sdrightsNone               = 0x00000000;
        public const int sdrightsGenericRead        = 0x00120889;
        public const int sdrightsGenericWrite       = 0x001F4116;
        public const int sdrightsGenericExecute     = 0x001208A0;
        public const int sdrightsGenericAll         = 0x001FCFFF;
        public const int sdrightsFolderOwner		= 0x000D4110;

        public const int sdrightsFolders			= 0x001FC9FF;
        public const int sdrightsItems              = 0x001F0FBF;
        public const int sdrightsIgnored			= 0x00008064;

		//the following rights are unnecessarily broken out, so we can change them in the future
        public const int msgrightsGenericRead       = 0x00120889;
		public const int msgrightsGenericWrite      = 0x001F0116;
		public const int msgrightsGenericExecute    = 0x001208A0; 
		public const int msgrightsGenericAll        = 0x001F0FBF;
        
		public const int fldrightsGenericRead       = 0x00120889;
        public const int fldrightsGenericWrite      = 0x001F4116;
        public const int fldrightsGenericExecute    = 0x001208A0;
        public const int fldrightsGenericAll        = 0x001FC9FF;

		private Constants()
		{
		}
	}
}
