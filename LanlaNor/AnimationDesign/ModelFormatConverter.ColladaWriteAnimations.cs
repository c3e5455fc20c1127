/*
 * Writes the animation and visual-scene parts of a COLLADA document through an XmlWriter, as
 * members of the nested Collada class of ModelFormatConverter. Each Write_Animation_* method turns
 * one frame's sampled poses into an animation element with five parts: a time input source, an
 * output source (angles, axis-angle vectors or scale vectors), a LINEAR interpolation source, a
 * sampler that ties the three together, and a channel aimed at a transform sid on that frame's
 * node. The visual-scene writer emits the matching nodes, either by recursing over one character's
 * frame hierarchy or by listing scene characters and lights, and gives each node the translate,
 * rotate and scale elements whose sids the channels address. All of them read shared settings from
 * exportMiscInfo, such as rotationStyle and frame_name_talble, and each method closes every
 * element it opens.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using LanlaNor.BasicD3DClasses;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using File=System.IO.File;
using Frame=Microsoft.DirectX.Direct3D.Frame;
using Mesh=Microsoft.DirectX.Direct3D.Mesh;

namespace LanlaNor.AnimationDesign
{
    #region public class ModelFormatConverter 3-29-09
    /// <summary>
    /// Interchanges Character & Model formats.
    /// </summary>
	public partial class ModelFormatConverter
	{
        #region private class Collada
        private partial class Collada
        {
            #region Write_Animation_RotationZ(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            /// <summary>
            /// Writes one animation that drives only the angle of the frame's rotateZ element, with
            /// one key per FramePoseInfo. For a frame named box001 the ids are
            /// box001_rotateZ_ANGLE, box001_rotateZ_ANGLE-input, -output, -interpolations and
            /// -sampler, and the channel target is box001/rotateZ.ANGLE. That target resolves only
            /// if the node has a rotate element with sid rotateZ, which the XYZ and ZYX rotation
            /// styles write.
            /// </summary>
            private void Write_Animation_RotationZ(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {


                FrameDerived frame = framePoseInfoHolder.frame;
                // Hashtable lookup keyed by the frame object. A frame missing from the table
                // yields null, and the ids then begin with the bare suffix, e.g. _rotateZ_ANGLE.
                string frame_name = (string)exportMiscInfo.frame_name_talble[frame];
                string animation_name = frame_name + "_rotateZ_ANGLE";

                //<animation id="box001_rotateZ_ANGLE">
                writer.WriteStartElement("animation");
                // Every source, sampler and channel reference below is built from this id, so
                // changing the suffix changes all of them together.
                writer.WriteAttributeString("id", animation_name);

                //<source id="box001_rotateZ_ANGLE-input">
                string input_source_name = animation_name + "-input";
                // Writes the TIME source with one entry per pose. Its count must match the output
                // and interpolation sources so the sampler can pair the entries by index.
                WriteAnimationInputSource(writer, framePoseInfoHolder, input_source_name);


                //<source id="box001_rotateZ_ANGLE-output">
                string output_source_name = animation_name + "-output";
                // Collects one float per pose, in the same order as the times written above.
                ArrayList list = new ArrayList();
                foreach (AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo in framePoseInfoHolder.FramePoseInfos)
                {
                    // The Z angle comes from the decomposition that matches the node's rotation
                    // order: angleZ_xyz for RotationXYZ, and angleZ_zyx for any other style,
                    // including RotationAxis.
                    if (exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                    {
                        // Stored angles are in radians, but COLLADA rotate angles are in degrees,
                        // so each one is converted; e.g. 1.5708 becomes about 90.
                        list.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleZ_xyz));
                    }
                    else
                    {
                        list.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleZ_zyx));
                    }
                }
                // ANGLE is the accessor param name, matching the .ANGLE member that the channel
                // targets.
                Write_Float_source_Element(writer, list, output_source_name, "ANGLE");

                //<source id="box001_rotateZ_ANGLE-interpolations">
                {
                    string interpolation_source_name = animation_name + "-interpolations";
                    // Every key gets LINEAR, so values are interpolated in a straight line between
                    // consecutive samples.
                    WriteAnimationInterpolationSource(writer, framePoseInfoHolder, interpolation_source_name);

                    //<sampler id = "box001_rotateZ_ANGLE-sampler" >
                    //     <input semantic = "INPUT" source = "#box001_rotateZ_ANGLE-input" />
                    //     <input semantic = "OUTPUT" source = "#box001_rotateZ_ANGLE-output" />
                    //     <input semantic = "INTERPOLATION" source = "#box001_rotateZ_ANGLE-interpolations" />
                    // </sampler >

                    writer.WriteStartElement("sampler");
                    writer.WriteAttributeString("id", animation_name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_source_name);
                    writer.WriteEndElement();

                    writer.WriteEndElement();



                    //<channel source = "#box001_rotateZ_ANGLE-sampler" target = "box001/rotateZ.ANGLE" />
                    //</animation>
                    writer.WriteStartElement("channel");
                    // The target is the node id, a slash, the sid of the rotate element, then
                    // .ANGLE to animate only its fourth value. Renaming the sid rotateZ in the
                    // node writers would leave this channel pointing nowhere.
                    writer.WriteAttributeString("source", "#" + animation_name + "-sampler");
                    writer.WriteAttributeString("target", frame_name + "/rotateZ.ANGLE");
                    writer.WriteEndElement();

                    // Closes the animation element opened at the top, so the sources, sampler and
                    // channel all sit inside it in the source, sampler, channel order that the
                    // COLLADA schema expects.
                    writer.WriteEndElement();
                }
            } 
            #endregion

            #region Write_Animation_Rotation(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            /// <summary>
            /// Writes one animation for the RotationAxis style, where the node has a single rotate
            /// element with sid rotate. Each key holds the full axis and angle, so the channel
            /// targets the whole element (frame/rotate) instead of one member.
            /// </summary>
            private void Write_Animation_Rotation(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {

                // Same lookup as the Z-angle writer. Here the ids begin with the frame name plus
                // _rotate, e.g. box001_rotate-input.
                FrameDerived frame = framePoseInfoHolder.frame;
                string frame_name = (string)exportMiscInfo.frame_name_talble[frame];
                string animation_name = frame_name + "_rotate";

                //<animation id="box001_rotateZ_ANGLE">
                writer.WriteStartElement("animation");
                writer.WriteAttributeString("id", animation_name);

                //<source id="box001_rotateZ_ANGLE-input">
                string input_source_name = animation_name + "-input";
                WriteAnimationInputSource(writer, framePoseInfoHolder, input_source_name);

                //<source id="box001_rotateZ_ANGLE-output">
                string output_source_name = animation_name + "-output";
                ArrayList list = new ArrayList();
                foreach (AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo in framePoseInfoHolder.FramePoseInfos)
                {
                    // Packs axis X, Y, Z and the angle in degrees into one Vector4, the four
                    // numbers a COLLADA rotate element holds. E.g. axis (0,0,1) with 0.7854
                    // radians is written as 0 0 1 and about 45.
                    Vector4 p = new Vector4(framePoseInfo.rotationAxis.X, framePoseInfo.rotationAxis.Y, framePoseInfo.rotationAxis.Z, Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.rotationAngle));
                    list.Add(p);
                }

                // Each Vector4 becomes one four-value entry of the output source, in pose order.
                Write_Vector4_source_Element(writer, list, output_source_name);

                //<source id="box001_rotateZ_ANGLE-interpolations">
                {
                    string interpolation_source_name = animation_name + "-interpolations";
                    // Same LINEAR source as the other animation writers, with one entry per key so
                    // it lines up with the times and outputs.
                    WriteAnimationInterpolationSource(writer, framePoseInfoHolder, interpolation_source_name);

                    //<sampler id = "box001_rotateZ_ANGLE-sampler" >
                    //     <input semantic = "INPUT" source = "#box001_rotateZ_ANGLE-input" />
                    //     <input semantic = "OUTPUT" source = "#box001_rotateZ_ANGLE-output" />
                    //     <input semantic = "INTERPOLATION" source = "#box001_rotateZ_ANGLE-interpolations" />
                    // </sampler >

                    writer.WriteStartElement("sampler");
                    writer.WriteAttributeString("id", animation_name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_source_name);
                    writer.WriteEndElement();

                    writer.WriteEndElement();



                    //<channel source = "#box001_rotateZ_ANGLE-sampler" target = "box001/rotateZ.ANGLE" />
                    //</animation>
                    writer.WriteStartElement("channel");
                    writer.WriteAttributeString("source", "#" + animation_name + "-sampler");
                    // No member selector follows the sid, so all four values of the rotate element
                    // are replaced at each key.
                    writer.WriteAttributeString("target", frame_name + "/rotate");
                    writer.WriteEndElement();

                    // Closes the animation element; the sampler and channel above are its last
                    // children.
                    writer.WriteEndElement();
                }
            } 
            #endregion

            #region Write_Animation_Scale(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, bool animationScaling)
            /// <summary>
            /// Writes a scale animation for a frame. With animationScaling false it drives the
            /// node's scale element from vScaleMatrix; with true it drives the separate
            /// scale_animation element, whose static value the character node writer sets to 1 1 1.
            /// The flag also picks the id suffix (_scale or _scale_animation), so both animations
            /// can exist for one frame without clashing ids.
            /// </summary>
            private void Write_Animation_Scale(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, bool animationScaling)
            {


                FrameDerived frame = framePoseInfoHolder.frame;
                string frame_name = (string)exportMiscInfo.frame_name_talble[frame];
                string animation_name;
                if (animationScaling)
                {
                    animation_name = frame_name + "_scale_animation";
                }
                else
                {
                    animation_name = frame_name + "_scale";
                }


                //<animation id="box001_rotateZ_ANGLE">
                writer.WriteStartElement("animation");
                writer.WriteAttributeString("id", animation_name);

                //<source id="box001_rotateZ_ANGLE-input">
                string input_source_name = animation_name + "-input";
                WriteAnimationInputSource(writer, framePoseInfoHolder, input_source_name);

                //<source id="box001_rotateZ_ANGLE-output">
                string output_source_name = animation_name + "-output";
                ArrayList list = new ArrayList();
                foreach (AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo in framePoseInfoHolder.FramePoseInfos)
                {
                    Vector3 value;
                    // The per-key matrix scale is written unchanged.
                    if (!animationScaling)
                    {
                        value = framePoseInfo.vScaleMatrix;
                    }
                    else
                    {
                        // With traditionalAnimationScaling set, the value is the frame's animation
                        // scale X divided by its parent's animation scale X, repeated on all three
                        // axes; e.g. 2 over 0.5 writes 4 4 4. Otherwise the vScaleAnimation vector
                        // is written as is.
                        if (exportMiscInfo.traditionalAnimationScaling)
                            value =
                                new Vector3(
                                    framePoseInfo.vScaleAnimation.X / framePoseInfo.vScaleAnimationParent.X,
                                    framePoseInfo.vScaleAnimation.X / framePoseInfo.vScaleAnimationParent.X,
                                    framePoseInfo.vScaleAnimation.X / framePoseInfo.vScaleAnimationParent.X);
                        else
                            value = framePoseInfo.vScaleAnimation;
                    }
                    list.Add(value);
                }
                // Each Vector3 becomes one three-value entry of the output source, in pose order.
                Write_Vector3_source_Element(writer, list, output_source_name);

                //<source id="box001_rotateZ_ANGLE-interpolations">
                {
                    string interpolation_source_name = animation_name + "-interpolations";
                    WriteAnimationInterpolationSource(writer, framePoseInfoHolder, interpolation_source_name);

                    //<sampler id = "box001_rotateZ_ANGLE-sampler" >
                    //     <input semantic = "INPUT" source = "#box001_rotateZ_ANGLE-input" />
                    //     <input semantic = "OUTPUT" source = "#box001_rotateZ_ANGLE-output" />
                    //     <input semantic = "INTERPOLATION" source = "#box001_rotateZ_ANGLE-interpolations" />
                    // </sampler >

                    writer.WriteStartElement("sampler");
                    writer.WriteAttributeString("id", animation_name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_source_name);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_source_name);
                    writer.WriteEndElement();

                    writer.WriteEndElement();



                    //<channel source = "#box001_rotateZ_ANGLE-sampler" target = "box001/rotateZ.ANGLE" />
                    //</animation>
                    writer.WriteStartElement("channel");
                    writer.WriteAttributeString("source", "#" + animation_name + "-sampler");
                    // The target sid must match the flag, because scale_animation and scale are
                    // the two scale sids the character node writer emits.
                    if (animationScaling)
                    {
                        writer.WriteAttributeString("target", frame_name + "/scale_animation");
                    }
                    else
                    {
                        writer.WriteAttributeString("target", frame_name + "/scale");
                    }
                    writer.WriteEndElement();

                    // Closes the animation element opened at the top of the method.
                    writer.WriteEndElement();
                }
            } 
            #endregion

            #region WriteAnimationInputSource(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, string inputSourceName)
            //<source id="box001_rotateZ_ANGLE-input">
            //    <float_array id = "box001_rotateZ_ANGLE-input-array" count="600">
            //    0[...]1.983333
            //            </float_array>
            //      <technique_common>
            //       <accessor source = "#box001_rotateZ_ANGLE-input-array" count="600" stride="1">
            //              <param name = "TIME" type="float" />
            //           </accessor>
            //        </technique_common>
            //     </source>

            void WriteAnimationInputSource(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, string inputSourceName)
            {
                //<source id="box001_rotateZ_ANGLE-input">
                writer.WriteStartElement("source");
                // The source id is the name passed in. The float_array id appends -array, and the
                // accessor refers back to that id with a leading #.
                writer.WriteAttributeString("id", inputSourceName);


                //<float_array id = "box001_rotateZ_ANGLE-input-array" count="600">
                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", inputSourceName + "-array");
                // The count attribute is the number of poses and is written before the values;
                // e.g. 600 poses give count 600 and 600 numbers. An empty pose list gives count 0
                // and an empty array.
                writer.WriteAttributeString("count", framePoseInfoHolder.FramePoseInfos.Count.ToString());
                foreach (AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo in framePoseInfoHolder.FramePoseInfos)
                {
                    // Each time is formatted by GetTrimedFloatString and followed by a space, so
                    // the list ends with a trailing space.
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(framePoseInfo.time));
                    writer.WriteString(" ");
                }
                writer.WriteEndElement();


                //<technique_common>
                //<accessor source = "#box001_rotateZ_ANGLE-input-array" count="600" stride="1">
                //<param name = "TIME" type="float" />
                //</accessor>
                //</technique_common>
                //</source>
                writer.WriteStartElement("technique_common");
                // The accessor reads the array one float per key (stride 1) under the param name
                // TIME, which marks this source as the sampler's INPUT timeline.
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + inputSourceName + "-array");
                writer.WriteAttributeString("count", framePoseInfoHolder.FramePoseInfos.Count.ToString());
                writer.WriteAttributeString("stride", "1");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "TIME");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            } 
            #endregion

            #region WriteAnimationInterpolationSource(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, string interpolationSourceName)

            /// <summary>
            /// Writes a Name_array with one LINEAR entry per pose, plus an accessor over it. It has
            /// the same shape as the time source, so the sampler's INTERPOLATION input lines up
            /// with INPUT and OUTPUT by index.
            /// </summary>
            void WriteAnimationInterpolationSource(System.Xml.XmlWriter writer, AnimationSampler.FramePoseInfoHolder framePoseInfoHolder, string interpolationSourceName)
            {
                // Read once and then used for the array count, the loop and the accessor count, so
                // all three always agree.
                int totalCount = framePoseInfoHolder.FramePoseInfos.Count;
                //<source id="box001_rotateZ_ANGLE-interpolations">
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", interpolationSourceName);


                //<Name_array id="box001_rotateZ_ANGLE-interpolations-array" count="600">LINEAR LINEAR ... </Name_array/>
                writer.WriteStartElement("Name_array");
                writer.WriteAttributeString("id", interpolationSourceName + "-array");
                writer.WriteAttributeString("count", totalCount.ToString());
                for (int k = 0; k < totalCount; k++)
                {
                    // Each entry carries its own trailing space to separate the names; e.g. three
                    // poses give LINEAR LINEAR LINEAR with a final space.
                    writer.WriteString("LINEAR ");
                }

                writer.WriteEndElement();

                //<technique_common>
                //< accessor source = "#box001_rotateZ_ANGLE-interpolations-array" count="600" stride="1" >
                //   < param name = "INTERPOLATION" type="Name" />
                //</accessor >
                //</technique_common>
                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + interpolationSourceName + "-array");
                writer.WriteAttributeString("count", totalCount.ToString());
                writer.WriteAttributeString("stride", "1");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "INTERPOLATION");
                // Type Name tells the reader these entries are symbolic names, not numbers.
                writer.WriteAttributeString("type", "Name");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                //</source >
                writer.WriteEndElement();
            } 
            #endregion



            #region Write_library_visual_scenes_Element(System.Xml.XmlWriter writer)
            /// <summary>
            /// Writes library_visual_scenes holding one visual_scene with the fixed id
            /// DefaultScene. forSceneExporting chooses the content: false writes the character's
            /// frame hierarchy starting at frameRoot, and true writes every scene character and
            /// light as flat nodes.
            /// </summary>
            private void Write_library_visual_scenes_Element(System.Xml.XmlWriter writer)
            {
                //<library_visual_scenes>
                writer.WriteStartElement("library_visual_scenes");

                //   <visual_scene id="DefaultScene">
                writer.WriteStartElement("visual_scene");
                writer.WriteAttributeString("id", "DefaultScene");


                //   <node id="box001" type="NODE">
                if (!exportMiscInfo.forSceneExporting)
                {
                    // The frame overload recurses through children and siblings, so this one call
                    // writes the whole hierarchy under frameRoot.
                    Write_node_Element(writer, exportMiscInfo.characterHolder.CharacterObject.frameRoot);
                }
                else
                {
                    Write_node_Element(writer, exportMiscInfo.characters, exportMiscInfo.lightObjects);
                }

                //    </node>
                //   </visual_scene>
                //  </library_visual_scenes>
                writer.WriteEndElement();
                // The two closing calls end visual_scene and then library_visual_scenes; the nodes
                // written above close their own elements.
                writer.WriteEndElement();
            }


            #region Write_node_Element(System.Xml.XmlWriter writer, ArrayList characters, ArrayList lightObjects)
            /// <summary>
            /// For scene exporting
            /// </summary>
            private void Write_node_Element(System.Xml.XmlWriter writer, ArrayList characters, ArrayList lightObjects)
            {
                // Each character becomes one top-level node that holds only its placement:
                // translate, rotate and one uniform scale.
                foreach (Character character in characters)
                {
                    writer.WriteStartElement("node");
                    // A null or empty GUID is written as the literal text null.
                    writer.WriteAttributeString("id", character.characterGuid != null && character.characterGuid != string.Empty ? character.characterGuid : "null");
                    writer.WriteAttributeString("name", character.characterName);
                    // The sid carries the mesh GUID, with the same null fallback as the id.
                    writer.WriteAttributeString("sid", character.meshGUID != null && character.meshGUID != string.Empty ? character.meshGUID : "null");
                    writer.WriteAttributeString("type", NodeType.NODE.ToString());

                    // m1 is the matrix as returned by NormalizeMatrix. m2 is what remains of
                    // character.Matrix once m1 is undone, since multiplying by Invert(m1) on the
                    // right cancels m1.
                    Matrix m1 = My3DUtil.NormalizeMatrix(character.Matrix);
                    Matrix m2 = (character.Matrix) * Matrix.Invert(m1);
                    // The length of m2's first row becomes the scale on all three axes. E.g. if m2
                    // is a uniform scale of 0.5, the row is (0.5,0,0) and every axis gets 0.5; any
                    // difference between the axes is not carried into the output.
                    Vector3 scaleVector = new Vector3(m2.M11, m2.M12, m2.M13);
                    float characterScale = scaleVector.Length();
                    // Translation and rotation are taken from m1 after conversion to right-handed
                    // form for the chosen up axis, while the scale above comes from the
                    // unconverted matrices.
                    m1 = ModelFormatConverter.ConvertToRightHanded(m1, exportMiscInfo.upAxisType);


                    // Row 4 of a DirectX matrix holds the translation.
                    Vector3 v1 = new Vector3(m1.M41, m1.M42, m1.M43);


                    //                <!-- Translation & Rotation & Scale -->
                    //<translate sid="translate">1.156442 -0.2743333 1.229674</translate>
                    //<rotate sid="rotateX">1 0 0 -90.00001</rotate>
                    //<rotate sid="rotateY">0 1 0 0</rotate>
                    //<rotate sid="rotateZ">0 0 1 0</rotate>
                    //<scale sid="scale">0.5181152 0.5181153 0.5181152</scale>
                    //<!-- Translation -->
                    //<translate sid="translate">0.7280568 -0.8636405 1.151115</translate>

                    //<!-- Rotation -->
                    //<rotate sid="rotate">0 0 0 0.001</rotate>

                    //<!-- Scale -->
                    //<scale sid="scale">1 1 1</scale>


                    writer.WriteStartElement("translate");
                    writer.WriteAttributeString("sid", "translate");
                    // Each component is formatted with GetTrimedFloatString and separated by
                    // single spaces, giving the three numbers of a translate element.
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v1.X) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Z));
                    writer.WriteEndElement();


                    Matrix m = m1;
                    // Only these three rotation styles write rotate elements; any other value
                    // leaves the node with translate and scale only.
                    if (exportMiscInfo.rotationStyle == RotationStyle.RotationAxis)
                    {
                        // Axis-angle form: the quaternion of m is split into an axis and an angle
                        // in radians, starting from axis (1,0,0) and angle 0 passed by reference.
                        // The result is written as one rotate element with sid rotate, the sid
                        // that Write_Animation_Rotation targets.
                        Quaternion q = Quaternion.RotationMatrix(m);
                        Vector3 v = new Vector3(1, 0, 0);
                        float angle = 0;
                        My3DUtil.QuaternionToAxisAngle(q, ref v, ref angle);
                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotate");
                        writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v.X) + " " + ModelFormatConverter.GetTrimedFloatString(v.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v.Z)
                                            + " " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(angle)));
                        writer.WriteEndElement();
                    }
                    else if (exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                    {
                        float fAngleX, fAngleY, fAngleZ;
                        // XYZ decomposition into three angles, written as rotateX, rotateY,
                        // rotateZ in that order. Keep the element order in step with the
                        // decomposition, because COLLADA applies a node's transform elements in
                        // the order they appear.
                        My3DUtil.GetMatrixRotationRepresentationXYZ(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotateX");
                        writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//y
                        writer.WriteAttributeString("sid", "rotateY");
                        writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//z
                        writer.WriteAttributeString("sid", "rotateZ");
                        writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                        writer.WriteEndElement();

                    }
                    else if (exportMiscInfo.rotationStyle == RotationStyle.RotationZYX)
                    {
                        float fAngleX, fAngleY, fAngleZ;
                        // ZYX decomposition, written in the reverse element order Z, Y, X so the
                        // composed rotation matches this convention.
                        My3DUtil.GetMatrixRotationRepresentationZYX(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                        writer.WriteStartElement("rotate");//z
                        writer.WriteAttributeString("sid", "rotateZ");
                        writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//y
                        writer.WriteAttributeString("sid", "rotateY");
                        writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotateX");
                        writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("scale");
                    writer.WriteAttributeString("sid", "scale");
                    // The same characterScale is written on all three axes.
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(characterScale) + " " + ModelFormatConverter.GetTrimedFloatString(characterScale) + " " + ModelFormatConverter.GetTrimedFloatString(characterScale));
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
                // Runs one pass more than there are lights, and the extra final pass writes a node
                // for the ambient light with no LightObject. E.g. two lights give light_0_node,
                // light_1_node and ambient_light_node.
                for (int i = 0; i < lightObjects.Count + 1; i++)
                {
                    AbstractGraphicWindow.LightObject lightObject;
                    string name;
                    if (i < lightObjects.Count)
                    {
                        lightObject = (AbstractGraphicWindow.LightObject)lightObjects[i];
                        name = ("light_" + i);
                    }
                    else
                    {
                        lightObject = null;
                        name = ("ambient_light");
                    }

                    writer.WriteStartElement("node");
                    writer.WriteAttributeString("id", name + "_node");
                    writer.WriteAttributeString("name", name + "_node");
                    writer.WriteAttributeString("sid", name + "_node");
                    writer.WriteAttributeString("type", NodeType.NODE.ToString());

                    // Light nodes are always placed at the origin: Vector3.Empty is the zero
                    // vector, so translate is written as zeros.
                    Vector3 v1 = Vector3.Empty;


                    //                <!-- Translation & Rotation & Scale -->
                    //<translate sid="translate">1.156442 -0.2743333 1.229674</translate>
                    //<rotate sid="rotateX">1 0 0 -90.00001</rotate>
                    //<rotate sid="rotateY">0 1 0 0</rotate>
                    //<rotate sid="rotateZ">0 0 1 0</rotate>
                    //<scale sid="scale">0.5181152 0.5181153 0.5181152</scale>
                    //<!-- Translation -->
                    //<translate sid="translate">0.7280568 -0.8636405 1.151115</translate>

                    //<!-- Rotation -->
                    //<rotate sid="rotate">0 0 0 0.001</rotate>

                    //<!-- Scale -->
                    //<scale sid="scale">1 1 1</scale>


                    writer.WriteStartElement("translate");
                    writer.WriteAttributeString("sid", "translate");
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v1.X) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Z));
                    writer.WriteEndElement();

                    // The ambient light keeps the identity matrix. A listed light gets a matrix
                    // built from its Direction, which is then converted to right-handed form like
                    // the character matrices.
                    Matrix m = Matrix.Identity;
                    if (lightObject != null)
                    {
                        m = My3DUtil.BuildMatrixFromXAxis(lightObject.Direction);
                    }
                    m = ModelFormatConverter.ConvertToRightHanded(m, exportMiscInfo.upAxisType);


                    // Same three rotation styles and element orders as the character nodes, but
                    // light nodes get no scale element.
                    if (exportMiscInfo.rotationStyle == RotationStyle.RotationAxis)
                    {
                        Quaternion q = Quaternion.RotationMatrix(m);
                        Vector3 v = new Vector3(1, 0, 0);
                        float angle = 0;
                        My3DUtil.QuaternionToAxisAngle(q, ref v, ref angle);
                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotate");
                        writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v.X) + " " + ModelFormatConverter.GetTrimedFloatString(v.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v.Z)
                                            + " " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(angle)));
                        writer.WriteEndElement();
                    }
                    else if (exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                    {
                        float fAngleX, fAngleY, fAngleZ;
                        My3DUtil.GetMatrixRotationRepresentationXYZ(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotateX");
                        writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//y
                        writer.WriteAttributeString("sid", "rotateY");
                        writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//z
                        writer.WriteAttributeString("sid", "rotateZ");
                        writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                        writer.WriteEndElement();

                    }
                    else if (exportMiscInfo.rotationStyle == RotationStyle.RotationZYX)
                    {
                        float fAngleX, fAngleY, fAngleZ;
                        My3DUtil.GetMatrixRotationRepresentationZYX(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                        writer.WriteStartElement("rotate");//z
                        writer.WriteAttributeString("sid", "rotateZ");
                        writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//y
                        writer.WriteAttributeString("sid", "rotateY");
                        writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                        writer.WriteEndElement();

                        writer.WriteStartElement("rotate");//x
                        writer.WriteAttributeString("sid", "rotateX");
                        writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("instance_light");
                    // References a light by its name without the _node suffix, e.g. #light_0 or
                    // #ambient_light, so the light definitions must use those same ids.
                    writer.WriteAttributeString("url", "#" + name);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
            }
            #endregion

            #region Write_node_Element(System.Xml.XmlWriter writer, FrameDerived frame)
            /// <summary>
            /// For character exporting
            /// </summary>
            private void Write_node_Element(System.Xml.XmlWriter writer, FrameDerived frame)
            {
                // Writes one frame as a node, then its first child inside that node, then its next
                // sibling after the node closes; called on frameRoot, this walks the whole
                // hierarchy. The id, name and sid are all the frame's name from frame_name_talble,
                // the same prefix the animation writers put into their channel targets.
                string frame_name = (string)exportMiscInfo.frame_name_talble[frame];
                // A frame with no entry in frame_component_table yields null here, so it is
                // written as a JOINT and gets no geometry or controller instance.
                BaseComponent meshContainer = (BaseComponent)exportMiscInfo.frame_component_table[frame];

                //  <node id="box001" type="NODE">
                writer.WriteStartElement("node");
                writer.WriteAttributeString("id", frame_name);
                writer.WriteAttributeString("name", frame_name);
                writer.WriteAttributeString("sid", frame_name);
                writer.WriteAttributeString("type", meshContainer == null ? NodeType.JOINT.ToString() : NodeType.NODE.ToString());//The exported Collada model has to have "NODE" instead of "JOINT" since only this type can accept Geometry."

                //<translate sid="translate">1.156442 -0.2743333 1.229674</translate>
                //     <rotate sid="rotateX">1 0 0 -90.00001</rotate>
                //      <rotate sid="rotateY">0 1 0 0</rotate>
                //  <rotate sid="rotateZ">0 0 1 0</rotate>
                //  <scale sid="scale">0.5181152 0.5181153 0.5181152</scale>
                Vector3 v1 = new Vector3(frame.transformPrev.M41, frame.transformPrev.M42, frame.transformPrev.M43);
                // The translation comes from row 4 of transformPrev.
                writer.WriteStartElement("translate");
                writer.WriteAttributeString("sid", "translate");
                writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v1.X) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v1.Z));
                writer.WriteEndElement();

                // Rotation and scale come from TransformMatrixPrev. Transforming the unit axes
                // with TransformNormal ignores translation and yields the three basis rows, whose
                // lengths are the per-axis scale.
                Matrix m = frame.TransformMatrixPrev;
                Vector3 x = Vector3.TransformNormal(new Vector3(1, 0, 0), m);
                Vector3 y = Vector3.TransformNormal(new Vector3(0, 1, 0), m);
                Vector3 z = Vector3.TransformNormal(new Vector3(0, 0, 1), m);

                // Rebuilds an orthonormal basis before the rotation is extracted: x keeps its
                // direction, z1 is made perpendicular to x and y, and y1 is recomputed from z1 and
                // x1, which removes scale and shear. E.g. rows (2,0,0), (0,3,0), (0,0,4) give the
                // identity basis and scale 2 3 4.
                Vector3 x1 = x;
                x1.Normalize();
                Vector3 z1 = Vector3.Cross(x1, y);
                z1.Normalize();
                Vector3 y1 = Vector3.Cross(z1, x1);


                // Only the upper 3x3 is replaced; row 4 still holds the translation.
                m.M11 = x1.X;
                m.M12 = x1.Y;
                m.M13 = x1.Z;
                m.M21 = y1.X;
                m.M22 = y1.Y;
                m.M23 = y1.Z;
                m.M31 = z1.X;
                m.M32 = z1.Y;
                m.M33 = z1.Z;

                // Same three styles and element orders as the scene writer; any other style writes
                // no rotate element.
                if (exportMiscInfo.rotationStyle == RotationStyle.RotationAxis)
                {

                    Quaternion q = Quaternion.RotationMatrix(m);
                    Vector3 v = new Vector3(1, 0, 0);
                    float angle = 0;
                    My3DUtil.QuaternionToAxisAngle(q, ref v, ref angle);

                    writer.WriteStartElement("rotate");//x
                    writer.WriteAttributeString("sid", "rotate");
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v.X) + " " + ModelFormatConverter.GetTrimedFloatString(v.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v.Z)
                                        + " " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(angle)));
                    writer.WriteEndElement();
                }
                else if (exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                {
                    float fAngleX, fAngleY, fAngleZ;
                    My3DUtil.GetMatrixRotationRepresentationXYZ(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                    writer.WriteStartElement("rotate");//x
                    writer.WriteAttributeString("sid", "rotateX");
                    writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                    writer.WriteEndElement();

                    writer.WriteStartElement("rotate");//y
                    writer.WriteAttributeString("sid", "rotateY");
                    writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                    writer.WriteEndElement();

                    writer.WriteStartElement("rotate");//z
                    writer.WriteAttributeString("sid", "rotateZ");
                    writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                    writer.WriteEndElement();

                }
                else if (exportMiscInfo.rotationStyle == RotationStyle.RotationZYX)
                {
                    float fAngleX, fAngleY, fAngleZ;
                    My3DUtil.GetMatrixRotationRepresentationZYX(m, 0, 0, 0, false, out fAngleX, out fAngleY, out fAngleZ);

                    writer.WriteStartElement("rotate");//z
                    writer.WriteAttributeString("sid", "rotateZ");
                    writer.WriteString("0 0 1 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleZ)));
                    writer.WriteEndElement();

                    writer.WriteStartElement("rotate");//y
                    writer.WriteAttributeString("sid", "rotateY");
                    writer.WriteString("0 1 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleY)));
                    writer.WriteEndElement();

                    writer.WriteStartElement("rotate");//x
                    writer.WriteAttributeString("sid", "rotateX");
                    writer.WriteString("1 0 0 " + ModelFormatConverter.GetTrimedFloatString(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(fAngleX)));
                    writer.WriteEndElement();
                }

                // Per-axis scale from the lengths of the original basis rows, taken before
                // normalisation.
                Vector3 v3 = new Vector3(x.Length(), y.Length(), z.Length());
                writer.WriteStartElement("scale");
                writer.WriteAttributeString("sid", "scale");
                writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v3.X) + " " + ModelFormatConverter.GetTrimedFloatString(v3.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v3.Z));
                writer.WriteEndElement();

                // Always 1 1 1 here. The sid scale_animation is the one Write_Animation_Scale
                // targets when animationScaling is true.
                Vector3 v4 = new Vector3(1, 1, 1);//This is for the future representing animation scaling. 9-10-05
                writer.WriteStartElement("scale");
                writer.WriteAttributeString("sid", "scale_animation");
                writer.WriteString(ModelFormatConverter.GetTrimedFloatString(v4.X) + " " + ModelFormatConverter.GetTrimedFloatString(v4.Y) + " " + ModelFormatConverter.GetTrimedFloatString(v4.Z));
                writer.WriteEndElement();



                //< instance_controller url = "#mesh_box001" >
                //     < skeleton > #box001 </ skeleton >
                //         < skeleton > #box001 </ skeleton >
                //    </ instance_controller >
                if (meshContainer != null)
                {
                    // A component that reports one or more frames is written as a skinned
                    // controller instance. Otherwise, including when the frame array is null, it
                    // is written as plain geometry.
                    FrameDerived[] armatures = meshContainer.GetFrames();
                    if (armatures != null && armatures.Length > 0)
                    {
                        Write_instance_controller_Element(writer, meshContainer);
                    }
                    else
                    {
                        Write_instance_geometry_Element(writer, meshContainer);
                    }
                }


                // Recursing into the first child before closing the node nests the child hierarchy
                // inside this node, and that child call walks on to the child's own siblings.
                if (((Frame)frame).FrameFirstChild != null)
                {
                    Write_node_Element(writer, (FrameDerived)((Frame)frame).FrameFirstChild);
                }

                //  </node>
                writer.WriteEndElement();


                // The sibling is written after the closing call, so it becomes a peer of this node
                // under the same parent. Each sibling and each level of depth adds one call to the
                // recursion.
                if (((Frame)frame).FrameSibling != null)//recursion onto its sibling.
                {
                    Write_node_Element(writer, (FrameDerived)((Frame)frame).FrameSibling);
                }
            }
            #endregion
            
            #endregion
        }
        #endregion private class Collada
	}
	#endregion

}
