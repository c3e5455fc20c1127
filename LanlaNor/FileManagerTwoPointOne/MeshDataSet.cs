/*
 * Holds mesh data under a characterID as plain serializable records: one set object owning five
 * tables, each table wrapping an array of row objects. None of these types has behaviour or does
 * I/O of its own. The Serializable attribute lets the Soap or Binary formatters imported here
 * persist the whole graph from MeshDataSet down. Each table is created with the set, but its rows
 * array starts null until something assigns it, so code walking the rows must handle null as well
 * as empty.
 */
using System;

using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;


namespace LanlaNor.FileManagerTwoPointOne
{
    [System.Serializable]
    public class MeshDataSet
    {
        public int characterID;
        public MeshTable meshTable = new MeshTable();
        public AmbientTable  ambientTable = new AmbientTable() ;
        public FrameTable  frameTable = new FrameTable() ;
        public AnimationGroupTable  animationGroupTable = new AnimationGroupTable ();
        public AnimationTable  animationTable = new AnimationTable();
	
        /// <summary>
        /// The field initializers already create all five tables before this body runs, so it adds
        /// nothing to a new instance.
        /// </summary>
        public MeshDataSet()
        {
        }
    }

    [System.Serializable ]
    public class MeshTable
    {
        /// <summary>
        /// No separate count is kept; the array's Length is the row count, and a null array means
        /// no rows were ever assigned.
        /// </summary>
        public MeshTableRow [] rows;
    }

    [System.Serializable ]
    public class MeshTableRow
    {
        public Int32  ID;

	/// <summary>
	/// GUIDs are held as plain strings with no format check, so any text, including null, is
	/// accepted.
	/// </summary>
	public string  GUID;
	public string  OriginalGUID;
	
	public Int32  NumVertices;
	public Int32  NumFaces;
	
	/// <summary>
	/// This and the other bools default to false, so a freshly made row has every flag off until
	/// set.
	/// </summary>
	public bool  IsModelFormat;
	
	public bool  CopyRightProtectionEnabled;
	public bool  CopyRightProtected;
	
	public bool  ShareProtectionEnabled;
	public bool  ShareProtected;
	
	public bool  IsIntrinsic;
	public bool  IsExportFree;

	public string Description;
	
	public bool ExportToXFileDisabled;
	
	public float  ObjectRadiusStatic;
	
	public float  Scale;

	public float  MeshPaletteEntriesModifier;
	
	public string PosFN;
	
	public float  PosFDMX;
	public float PosFDMY;
	public float  PosFDMZ;
	
	public float  PosFDSX;
	public float  PosFDSY;
	public float  PosFDSZ;
		
	public string  EyeFN;
	
	public float  EyeDirX;
	public float  EyeDirY;
	public float  EyeDirZ;
	
	public float  EyeUpX;
	public float  EyeUpY;
	public float  EyeUpZ;
	
	public float  EyePosX;
	public float  EyePosY;
	public float  EyePosZ;
	
	public bool  HasAlpha;

	/// <summary>
	/// Four ints share one declaration; nothing here bounds them to a byte range or ties their
	/// values together.
	/// </summary>
	public int SpecClrA, SpecClrR, SpecClrG, SpecClrB;
	public int  SpecularPower;
	
	public bool  LightingEnabled;
	public int FaceCullMode;
	
	/// <summary>
	/// Raw byte payload, null by default; these types never read or interpret its contents.
	/// </summary>
	public byte []  SpecificData;
	
	public Int32  Num_rows;
	public Int32  Num_columns;
	
	public string ShadowTxCharacterGuid;
	public string ShadowTxMeshGuid;
	public float ShadowScale;
	public bool IsBrightenShadow;
	public Int32 ShadowTransparency;
	
    }
    
    [System.Serializable ]
    public class AmbientTable
    {
        /// <summary>
        /// Same shape as MeshTable: rows is null until assigned and its Length is the count.
        /// </summary>
        public AmbientTableRow [] rows;
    }
    
     [System.Serializable ]
    public class AmbientTableRow
    {
        public int MeshID;

	
	public string MeshContainerName;
	
	public int Attribute;

	public int R;
	public int G;
	public int B;
	
		
    }
    
     [System.Serializable ]
    public class FrameTable
    {
        public FrameTableRow [] rows;
    }
    
     [System.Serializable ]
    public class FrameTableRow
    {
        public int ID;
	
	
	public int ParentFrameID;
	
	public string Name;
	
	
	
	public bool LeftHanded;
	public bool IsIKEndBone;
	
	public  float Scale;
	public  float  ScaleLength;
	
	public  float FPRRX;
	public  float FPRRY;
	public  float FPRRZ;

	public  float FPMRX;
	public  float FPMRY;
	public  float FPMRZ;

	/// <summary>
	/// Sixteen floats named by row and column, M11 through M44, stored as separate fields rather
	/// than as a matrix type.
	/// </summary>
	public float  MatM11;
	public float  MatM12;
	public float  MatM13;
	public float  MatM14;
	
	public float  MatM21;
	public float  MatM22;
	public float  MatM23;
	public float  MatM24;

	public float  MatM31;
	public float  MatM32;
	public float  MatM33;
	public float  MatM34;
	
	public float  MatM41;
	public float  MatM42;
	public float  MatM43;
	public float  MatM44;
	
	
	public bool   IsSymmetryCenterFrame;
	public bool   MirrorAxisIsZ;
	public string SymmetryCounterPartFrameName;
	public bool   IsLeftSide;
	
	
	
		
    }
    
    [System.Serializable ]
    public class AnimationGroupTable
    {
        /// <summary>
        /// A group row holds only strings and a flag, and nothing here checks that names or GUIDs
        /// are unique.
        /// </summary>
        public AnimationGroupTableRow [] rows;
    }
    
     [System.Serializable ]
    public class AnimationGroupTableRow
    {
        public string Name;
	public string GUID;
	public string TypeName;
	public bool IsIntrinsic;
		
    }
    
    [System.Serializable ]
    public class AnimationTable
    {
        public AnimationTableRow [] rows;
    }
    
     [System.Serializable]
    public class AnimationTableRow
    {
	public int ID;
	public string GUID;
	public bool IsIntrinsic;
	    
	    	
	public string Name;
	
	public string GroupName;
	public string TypeName;
	public string CharacterName;
	public float Scale;
	/// <summary>
	/// A plain int like the IDs elsewhere; nothing in these types checks that it matches any
	/// MeshTableRow.ID.
	/// </summary>
	public int MeshID;
	public int EngageID;
	
	public bool IsStartAndEndFramesPositionTheSame;
	
	public bool TotalAttachingFree;
	public bool TotalAttaching;
	public bool FirstStepAttachingFree;
	public bool LastStepAttachingFree;
	
			
        public int MaxTimeScaleReading ;
	public float SecondsPerTimeScale ;
	
	
	public int PlayBackType;
	public int KeysPerScale;
	
	public bool DynamicPosition;

	
		
    }
}
