using System;

namespace LanlaNor
{
	/// <summary>
	/// 所有Character的Attribute父类
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class CharacterAttribute : Attribute
	{
		#region Variables       
        private string								typeName;                       // 类型名称                
		private bool								isEffectObject;					// 是EffectObject对象
		private bool								isMeshObject;					// 是MeshObject对象
		private bool								isPictureObject;				// 是PictureObject对象
		private bool								isTextureContainerObject;		// 是TextureContainerCharacter对象
		private bool								isSoundContainerObject;			// 是SoundContainerObject对象
		/// <summary>
		/// Play visibility and multiple skins default to true; every other flag defaults to false
		/// unless set on the attribute.
		/// </summary>
		private bool								isPlayVisible				= true;// 是否在播放状态可见
		private bool								canExportToXFile;				// 是否允许导出成XFile
        private bool								canHaveMultipleSkin			= true;// 是否允许拥有多重皮肤
		#endregion

		#region Constructors
		/// <summary>
		/// The type name is the only required argument; flags are set by name in the attribute
		/// usage.
		/// </summary>
		public CharacterAttribute(string typeName)
		{
			this.typeName							= typeName;
		}
		#endregion

		#region Properties

		/// <value> Serv As String</value>
		/// <remarks> typeName属性</remarks>
		public string TypeName
		{
			get
			{
				return typeName;
			}
		}				

		/// <value> Serv As Boolean</value>
		/// <remarks> isEffectObject属性</remarks>
		public bool IsEffectObject
		{
			get
			{
				return isEffectObject;
			}
			set
			{
				isEffectObject						= value;
			}
		}

		/// <value> Serv As Boolean</value>
		/// <remarks>isMeshObject属性 </remarks>
		public bool IsMeshObject
		{
			get
			{
				return isMeshObject;
			}
			set
			{
				isMeshObject						= value;
			}
		}

		/// <value> Serv As Boolean</value>
		/// <remarks>isPictureObject属性</remarks>
		public bool IsPictureObject
		{
			get
			{
				return isPictureObject;
			}
			set
			{
				isPictureObject						= value;
			}
		}

		/// <value> Serv As Boolean</value>
		/// <remarks> isTextureContainerObject属性</remarks>
		public bool IsTextureContainerObject
		{
			get
			{
				return isTextureContainerObject;
			}
			set
			{
				isTextureContainerObject			= value;
			}
		}

		/// <value> Serv As Boolean</value>
		/// <remarks> isSoundContainerObject属性</remarks>
		public bool IsSoundContainerObject
		{
			get
			{
				return isSoundContainerObject;
			}
			set
			{
				isSoundContainerObject				= value;
			}
		}

		/// <value> Serv As Boolean</value>
		/// <remarks> canExportToXFile属性</remarks>
		public bool CanExportToXFile
		{
			get
			{
				return canExportToXFile;
			}
			set
			{
				canExportToXFile					= value;
			}
		}		

		/// <value> Serv As Boolean</value>
		/// <remarks> isPlayVisible属性</remarks>
		public bool IsPlayVisible
		{
			get
			{
				return isPlayVisible;
			}
			set
			{
				isPlayVisible						= value;
			}
		}

		public bool CanHaveMultipleSkin
		{
			get
			{
				return canHaveMultipleSkin;
			}
			set
			{
				canHaveMultipleSkin					= value;
			}
		}
        #endregion
    }
}
