/*
 * Holds rendering settings shared by every Character and the small helper types used with them. It
 * defines joint vertex buffers, gizmo, bone, material and base-line colors, and a static device
 * list and cull mode. It also defines records linking attached characters, three IComparer sorters
 * for characters (by string-constraint frame level, by radius, and by depth along a view
 * direction), and a custom vertex struct whose field order matches its Direct3D vertex format. The
 * static fields are initialized in textual order before any Character member is first used.
 */
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace LanlaNor{
    public partial class Character: BasicVisibleObject{
        public static bool IsSolidBone = true;
        public static bool IsGhostSolidBone = true;
        
        /// <summary>
        /// This must stay declared above the six arrays below, because static initializers run in
        /// textual order; moved below them, it would still be 0 when they are sized and every array
        /// would be empty.
        /// </summary>
        static int numBoneJointVerts = 24;
        /// <summary>
        /// Allocated with numBoneJointVerts (24) default vertices, all at the origin with color 0,
        /// one array per axis, plus a separate "Nailed" set of the same size.
        /// </summary>
        private static CustomVertex.PositionColored[] boneJointVertsX = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];
        private static CustomVertex.PositionColored[] boneJointVertsY = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];
        private static CustomVertex.PositionColored[] boneJointVertsZ = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];
        private static CustomVertex.PositionColored[] boneJointVertsNailedX = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];
        private static CustomVertex.PositionColored[] boneJointVertsNailedY = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];
        private static CustomVertex.PositionColored[] boneJointVertsNailedZ = new Microsoft.DirectX.Direct3D.CustomVertex.PositionColored[numBoneJointVerts];

        private static float gismoAxisLength = 15;
        private static System.Drawing.Color gismoLineColorX = System.Drawing.Color.Red;
        /// <summary>
        /// A bright green given as explicit RGB rather than a named color, so the Y gizmo axis
        /// contrasts with the red X and cyan Z axes.
        /// </summary>
        private static System.Drawing.Color gismoLineColorY = System.Drawing.Color.FromArgb(108, 255,72);
        private static System.Drawing.Color gismoLineColorZ = System.Drawing.Color.Cyan;
        public static System.Drawing.Color boneVirtualColorSelected = System.Drawing.Color.FromArgb(75, 75, 75);
        public static System.Drawing.Color boneVirtualColorUnselected = System.Drawing.Color.FromArgb(30, 30, 30);
        public static System.Drawing.Color boneSelectedColor = System.Drawing.Color.LightGray;
        /// <summary>
        /// Lerp at .5 gives the midpoint of the two colors, so White (255,255,255) and LightBlue
        /// (173,216,230) blend to about (214,235,242).
        /// </summary>
        public static System.Drawing.Color boneParentSelectedColor = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(System.Drawing.Color.White,Color.LightBlue,.5f);
        public static System.Drawing.Color boneCharacterUnSelectedColor = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(System.Drawing.Color.CornflowerBlue, System.Drawing.Color.DarkBlue, .5f);
        public static System.Drawing.Color boneCharacterSelectedColor = System.Drawing.Color.CornflowerBlue;
        public static System.Drawing.Color boneSupportColor = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(System.Drawing.Color.LightGreen,Color.Green,.5f);
        public static System.Drawing.Color boneSupportColorDark = System.Drawing.Color.Green;
        public static System.Drawing.Color boneSelectedForScalingColor = System.Drawing.Color.Purple;
        public static System.Drawing.Color boneSelectedForScalingHighlightColor = System.Drawing.Color.LightPink;
        public static System.Drawing.Color boneSelectedAndSupportColor = System.Drawing.Color.Lime;
        public static System.Drawing.Color boneSelectedForParentColor = System.Drawing.Color.Orange;
        public static System.Drawing.Color boneSelectedForParentHighlightColor = System.Drawing.Color.OrangeRed;
        public static System.Drawing.Color pinnedFrameColor = System.Drawing.Color.Red;
        public static System.Drawing.Color boneSkinSelectedColor = System.Drawing.Color.SaddleBrown;

        /// <summary>
        /// In a Direct3D material a larger specular power gives a smaller, sharper highlight, so
        /// 200 keeps bone highlights tight, and the dark gray specular color keeps them faint.
        /// </summary>
        private static float boneSpecularPower = 200;
        private static System.Drawing.Color boneSpecularColor = System.Drawing.Color.FromArgb(50,50,50);
        
        /// <summary>
        /// Alpha 100 out of 255 makes these about 39% opaque; the selected variant differs only in
        /// being lighter gray.
        /// </summary>
        private static System.Drawing.Color transparentColorUnselected = System.Drawing.Color.FromArgb(100,50,50,50);
        private static System.Drawing.Color transparentColorSelected = System.Drawing.Color.FromArgb(100,100,100,100);
        private static System.Drawing.Color grayMaterialColorSelected = System.Drawing.Color.DimGray;
        private static System.Drawing.Color grayMaterialColorUnselected = System.Drawing.Color.FromArgb(70,70,70);

        /// <summary>
        /// Kept as a packed ARGB int instead of a Color so it can go straight into a vertex's int
        /// color field.
        /// </summary>
        public static int backFacingFaceColor = System.Drawing.Color.Black.ToArgb();
        public static bool usingIndexedSkining = true;

        /// <summary>
        /// FromArgb(alpha, baseColor) keeps the base color's RGB and swaps the alpha, so each
        /// selected/unselected pair differs only in opacity (220 versus 80).
        /// </summary>
        private static int selectedBaseLineColor = System.Drawing.Color.FromArgb(220, System.Drawing.Color.Pink).ToArgb();
        private static int unselectedBaseLineColor = System.Drawing.Color.FromArgb(80, System.Drawing.Color.Pink).ToArgb();
        private static int selectedBaseLineColorX = System.Drawing.Color.FromArgb(220, System.Drawing.Color.Red).ToArgb();
        private static int unselectedBaseLineColorX = System.Drawing.Color.FromArgb(80, System.Drawing.Color.Red).ToArgb();
        private static int selectedBaseLineColorY = System.Drawing.Color.FromArgb(220, System.Drawing.Color.Green).ToArgb();
        private static int unselectedBaseLineColorY = System.Drawing.Color.FromArgb(80, System.Drawing.Color.Green).ToArgb();
        private static int selectedBaseLineColorZ = System.Drawing.Color.FromArgb(220, System.Drawing.Color.Blue).ToArgb();
        private static int unselectedBaseLineColorZ = System.Drawing.Color.FromArgb(80, System.Drawing.Color.Blue).ToArgb();


        /// <summary>
        /// An untyped list shared across all characters; elements must be cast back when read.
        /// </summary>
        private static ArrayList devices = new ArrayList();
        
        
        /// <summary>
        /// Public and static, so a change here affects every character that reads it.
        /// </summary>
        public static Microsoft.DirectX.Direct3D.Cull faceCullModeStatic = Cull.CounterClockwise;



        /// <summary>
        /// Pairs one character with its list of CharacterAttachingBond entries; the list starts
        /// empty, never null.
        /// </summary>
        public class CharacterAttachingInfo{
            public Character character;
            public ArrayList attachingBonds = new ArrayList();
            public CharacterAttachingInfo(Character character){
                this.character = character;
            }
        }
        /// <summary>
        /// The kind of link a bond describes, stored in CharacterAttachingBond.type.
        /// </summary>
        public enum CharacterAttachingType{
            whole,
            frame,
            direction
        }
        /// <summary>
        /// Child and parent are typed as object, so callers must know from type and isChild what
        /// each one holds before casting.
        /// </summary>
        public class CharacterAttachingBond
        {
            public bool isChild;
            public CharacterAttachingType type;
            public object child;
            public object parent;
            public CharacterAttachingBond(bool isChild,CharacterAttachingType type,object child,object parent){
                this.isChild = isChild;
                this.type = type;
                this.child = child;
                this.parent = parent;
            }
        }
        

        /// <summary>
        /// Orders characters by the frameLevel of the first string-constraint frame in their
        /// current action step, lowest first. For levels 2 and 5 it returns -1, so the level-2
        /// character sorts earlier.
        /// </summary>
        private class StringConstraintCharacterSortClass:IComparer{

            public int Compare(object left, object right){
                // Non-Character elements throw InvalidCastException here.
                Character character1 = (Character)left;
                Character character2 = (Character)right;
                // Both characters need a current step with at least one constraint frame; if
                // either lacks one, the pair compares as equal (0).
                if(character1.currentActionStep!=null && character1.currentActionStep.stringConstraintFrames!=null && character1.currentActionStep.stringConstraintFrames.Length>0 && character2.currentActionStep!=null && character2.currentActionStep.stringConstraintFrames!=null && character2.currentActionStep.stringConstraintFrames.Length>0){
                    if(character1.currentActionStep.stringConstraintFrames[0].frameLevel==character2.currentActionStep.stringConstraintFrames[0].frameLevel){
                        return 0;
                    }
                    else if(character1.currentActionStep.stringConstraintFrames[0].frameLevel>character2.currentActionStep.stringConstraintFrames[0].frameLevel){
                        return 1;
                    }
                    else{
                        return-1;
                    }
                }
                else{
                    return 0;
                }
            }
        }
        /// <summary>
        /// Pairs a loaded texture with the file name it came from.
        /// </summary>
        private class ShadowTexture{
            public Microsoft.DirectX.Direct3D.Texture texture;
            public string fileName;
            public ShadowTexture(Microsoft.DirectX.Direct3D.Texture texture, string fileName){
                this.texture = texture;
                this.fileName = fileName;
            }
        }
        /// <summary>
        /// A weight paired with an untyped list of per-frame blending objects.
        /// </summary>
        public class EmbededAnimationBlendingObject{
            public float weight;
            public System.Collections.ArrayList frameBlendingObjects;
        }
        /// <summary>
        /// Sorts characters by ObjectRadius, ascending by default or descending when bigToSmall is
        /// true.
        /// </summary>
        public class SizeSortClass:IComparer{
            bool bigToSmall;
            public SizeSortClass(bool bigToSmall){
                this.bigToSmall = bigToSmall;
            }
            public int Compare(object left, object right){
                Character leftChar = (Character)left;
                Character rightChar = (Character)right;
                // With radii 3 and 7 in descending mode, Compare(3, 7) returns 1, so the radius-7
                // character comes first.
                if(bigToSmall)
                {   //Reverse the sorting
                    if(leftChar.ObjectRadius == rightChar.ObjectRadius){
                        return 0;
                    }
                    else if(leftChar.ObjectRadius > rightChar.ObjectRadius){
                        return -1;
                    }
                    else{
                        return 1;
                    }
                }
                else{
                    if(leftChar.ObjectRadius == rightChar.ObjectRadius){
                        return 0;
                    }
                    else if(leftChar.ObjectRadius < rightChar.ObjectRadius){
                        return -1;
                    }
                    else{
                        return 1;
                    }
                }
            }
        }
        /// <summary>
        /// Sorts characters by how far each lies along globalDirection from the eye point.
        /// </summary>
        public class PositionSortClass:IComparer{
            Vector3 vEye;
            Vector3 globalDirection;
            bool isBackToFront;
            public PositionSortClass(Vector3 vEye, Vector3 globalDirection,bool isBackToFront){
                this.vEye = vEye;
                this.globalDirection = globalDirection;
                this.isBackToFront = isBackToFront;
            }
            public int Compare(object left, object right){
                Character leftChar = (Character)left;
                Character rightChar = (Character)right;
                Vector3 leftVec = leftChar.Position - vEye;
                Vector3 rightVec = rightChar.Position - vEye;
                // The dot product projects the eye-to-character vector onto the direction. It is a
                // true distance only when globalDirection has unit length; otherwise it is scaled,
                // but the order stays the same.
                float leftDot = Microsoft.DirectX.Vector3.Dot(leftVec,globalDirection);
                float rightDot  = Microsoft.DirectX.Vector3.Dot(rightVec,globalDirection);
                // Back-to-front puts the larger projection first. With the eye at the origin,
                // direction (0,0,1) and characters at z=10 and z=4, the dots are 10 and 4, and
                // Compare returns -1, so z=10 sorts first.
                if(leftDot == rightDot){
                    return 0;
                }
                else if(isBackToFront){
                    if(leftDot<rightDot){return 1;}else{return -1;}
                }
                else{
                    if(leftDot<rightDot){return -1;}else{return 1;}
                }
            }
        }
        /// <summary>
        /// Direct3D reads these fields in the fixed flexible-vertex-format order given by Format:
        /// position, normal, diffuse, one texture coordinate pair. Reordering or inserting fields
        /// breaks that layout, which totals 36 bytes (12+12+4+4+4).
        /// </summary>
        public struct PositionNormalColoredTextured
        {
            /// <summary>
            /// Untransformed position
            /// </summary>
            public Vector3 pos;
            /// <summary>
            /// Normal
            /// </summary>
            public Vector3 normal;

            /// <summary>
            /// Diffuse color
            /// </summary>
            public int color;
            /// <summary>
            /// Texture U
            /// </summary>
            public float tu;
            /// <summary>
            /// Texture V
            /// </summary>
            public float tv;

            public Vector3 GetPosition()
            {
                return pos;
            }
            /// <summary>
            /// This is a struct, so calling this on a copy, such as a local pulled from an array,
            /// leaves the stored vertex unchanged; call it on the array element itself.
            /// </summary>
            public void SetPosition(Vector3 pos)
            {
                this.pos = pos;
            }

            public Vector3 GetNormal()
            {
                return normal;
            }
            public void SetNormal(Vector3 normal)
            {
                this.normal = normal;
            }

            /// <summary>
            /// Format of the vertex type
            /// </summary>
            public static readonly VertexFormats Format =
                VertexFormats.Position |
                VertexFormats.Normal |
                VertexFormats.Diffuse |
                VertexFormats.Texture1;
        }

    }
}
