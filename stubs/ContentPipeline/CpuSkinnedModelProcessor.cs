/*
 * Stand-in for the content half of the CpuSkinningDataTypes library, which no registry serves:
 * turns an imported skinned model into the data of a CpuSkinnedModel (stubs/CpuSkinningDataTypes)
 * and writes it for that library's CpuSkinnedModelReader. Parts keep their vertices in bind pose
 * with up to four bone indices and weights; the skeleton keeps each bone's bind pose, inverse bind
 * pose and parent; each animation becomes a clip of parent-relative keyframes sorted by time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace PipelineStandIns
{
    public class CpuSkinnedPartContent
    {
        public List<Vector3> Positions = new List<Vector3>();
        public List<Vector3> Normals = new List<Vector3>();
        public List<Vector2> TextureCoordinates = new List<Vector2>();
        public List<byte[]> BlendIndices = new List<byte[]>();
        public List<Vector4> BlendWeights = new List<Vector4>();
        public List<int> Indices = new List<int>();
        public Vector3 DiffuseColor = Vector3.One;
    }

    public class CpuKeyframeContent
    {
        public int Bone;
        public TimeSpan Time;
        public Matrix Transform;
    }

    public class CpuSkinnedModelContent
    {
        public List<CpuSkinnedPartContent> Parts = new List<CpuSkinnedPartContent>();
        public Dictionary<string, TimeSpan> ClipDurations = new Dictionary<string, TimeSpan>();
        public Dictionary<string, List<CpuKeyframeContent>> Clips = new Dictionary<string, List<CpuKeyframeContent>>();
        public List<Matrix> BindPose = new List<Matrix>();
        public List<Matrix> InverseBindPose = new List<Matrix>();
        public List<int> SkeletonHierarchy = new List<int>();
    }

    [ContentProcessor(DisplayName = "CPU Skinned Model")]
    public class CpuSkinnedModelProcessor : ContentProcessor<NodeContent, CpuSkinnedModelContent>
    {
        public override CpuSkinnedModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            BoneContent skeleton = MeshHelper.FindSkeleton(input);
            if (skeleton == null)
                throw new InvalidContentException("The model has no skeleton.");

            CpuSkinnedModelContent model = new CpuSkinnedModelContent();
            IList<BoneContent> bones = MeshHelper.FlattenSkeleton(skeleton);
            Dictionary<string, int> boneIndices = new Dictionary<string, int>();
            for (int i = 0; i < bones.Count; i++)
            {
                boneIndices[bones[i].Name] = i;
            }
            foreach (BoneContent bone in bones)
            {
                model.BindPose.Add(bone.Transform);
                model.InverseBindPose.Add(Matrix.Invert(bone.AbsoluteTransform));
                model.SkeletonHierarchy.Add(bone.Parent != null && boneIndices.ContainsKey(bone.Parent.Name) ? boneIndices[bone.Parent.Name] : -1);
            }

            foreach (KeyValuePair<string, AnimationContent> animation in skeleton.Animations)
            {
                List<CpuKeyframeContent> keyframes = new List<CpuKeyframeContent>();
                foreach (KeyValuePair<string, AnimationChannel> channel in animation.Value.Channels)
                {
                    if (!boneIndices.ContainsKey(channel.Key))
                        throw new InvalidContentException("Animation " + animation.Key + " moves " + channel.Key + ", which is not a bone.");
                    foreach (AnimationKeyframe key in channel.Value)
                    {
                        keyframes.Add(new CpuKeyframeContent { Bone = boneIndices[channel.Key], Time = key.Time, Transform = key.Transform });
                    }
                }
                keyframes.Sort((a, b) => a.Time.CompareTo(b.Time));
                model.Clips[animation.Key] = keyframes;
                model.ClipDurations[animation.Key] = animation.Value.Duration;
            }

            AddMeshes(input, model, boneIndices);
            return model;
        }

        static void AddMeshes(NodeContent node, CpuSkinnedModelContent model, Dictionary<string, int> boneIndices)
        {
            MeshContent mesh = node as MeshContent;
            if (mesh != null)
            {
                MeshHelper.CalculateNormals(mesh, false);
                Matrix toModel = mesh.AbsoluteTransform;
                foreach (GeometryContent geometry in mesh.Geometry)
                {
                    CpuSkinnedPartContent part = new CpuSkinnedPartContent();
                    VertexChannelCollection channels = geometry.Vertices.Channels;
                    string weightsName = VertexChannelNames.Weights(0);
                    string uvName = VertexChannelNames.TextureCoordinate(0);
                    if (!channels.Contains(weightsName))
                        throw new InvalidContentException("Mesh " + mesh.Name + " has no skin weights.");
                    VertexChannel<BoneWeightCollection> weights = channels.Get<BoneWeightCollection>(weightsName);
                    VertexChannel<Vector3> normals = channels.Get<Vector3>(VertexChannelNames.Normal(0));

                    for (int i = 0; i < geometry.Vertices.VertexCount; i++)
                    {
                        part.Positions.Add(Vector3.Transform(geometry.Vertices.Positions[i], toModel));
                        part.Normals.Add(Vector3.Normalize(Vector3.TransformNormal(normals[i], toModel)));
                        part.TextureCoordinates.Add(channels.Contains(uvName) ? channels.Get<Vector2>(uvName)[i] : Vector2.Zero);

                        BoneWeightCollection vertexWeights = weights[i];
                        vertexWeights.NormalizeWeights(4);
                        byte[] blendIndices = new byte[4];
                        float[] blendWeights = new float[4];
                        for (int k = 0; k < vertexWeights.Count; k++)
                        {
                            blendIndices[k] = (byte)boneIndices[vertexWeights[k].BoneName];
                            blendWeights[k] = vertexWeights[k].Weight;
                        }
                        part.BlendIndices.Add(blendIndices);
                        part.BlendWeights.Add(new Vector4(blendWeights[0], blendWeights[1], blendWeights[2], blendWeights[3]));
                    }
                    part.Indices.AddRange(geometry.Indices);

                    BasicMaterialContent material = geometry.Material as BasicMaterialContent;
                    if (material != null && material.DiffuseColor.HasValue)
                        part.DiffuseColor = material.DiffuseColor.Value;
                    model.Parts.Add(part);
                }
            }

            foreach (NodeContent child in node.Children)
            {
                AddMeshes(child, model, boneIndices);
            }
        }
    }

    /// <summary>
    /// Writes a CpuSkinnedModel in the order that CpuSkinningDataTypes.CpuSkinnedModelReader reads.
    /// </summary>
    [ContentTypeWriter]
    public class CpuSkinnedModelWriter : ContentTypeWriter<CpuSkinnedModelContent>
    {
        protected override void Write(ContentWriter output, CpuSkinnedModelContent value)
        {
            output.Write(value.Parts.Count);
            foreach (CpuSkinnedPartContent part in value.Parts)
            {
                output.Write(part.Positions.Count);
                for (int i = 0; i < part.Positions.Count; i++)
                {
                    output.Write(part.Positions[i]);
                    output.Write(part.Normals[i]);
                    output.Write(part.TextureCoordinates[i]);
                    output.Write(part.BlendIndices[i]);
                    output.Write(part.BlendWeights[i]);
                }
                output.Write(part.Indices.Count);
                foreach (int index in part.Indices)
                {
                    output.Write(index);
                }
                output.Write(part.DiffuseColor);
            }

            output.Write(value.Clips.Count);
            foreach (KeyValuePair<string, List<CpuKeyframeContent>> clip in value.Clips)
            {
                output.Write(clip.Key);
                output.Write(value.ClipDurations[clip.Key].Ticks);
                output.Write(clip.Value.Count);
                foreach (CpuKeyframeContent key in clip.Value)
                {
                    output.Write(key.Bone);
                    output.Write(key.Time.Ticks);
                    output.Write(key.Transform);
                }
            }

            output.Write(value.BindPose.Count);
            for (int i = 0; i < value.BindPose.Count; i++)
            {
                output.Write(value.BindPose[i]);
                output.Write(value.InverseBindPose[i]);
                output.Write(value.SkeletonHierarchy[i]);
            }
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "CpuSkinningDataTypes.CpuSkinnedModelReader, CpuSkinningDataTypes";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "CpuSkinningDataTypes.CpuSkinnedModel, CpuSkinningDataTypes";
        }
    }
}
