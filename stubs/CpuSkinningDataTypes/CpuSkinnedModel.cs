/*
 * Stand-in for the model half of the CpuSkinningDataTypes library: a model whose parts are skinned
 * on the CPU each frame, and the reader that loads it from the .xnb that the pipeline extension in
 * stubs/ContentPipeline writes. SetBones blends every vertex by up to four weighted bone matrices
 * into a dynamic vertex buffer, and Draw renders it with the part's BasicEffect.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace CpuSkinningDataTypes
{
    public class CpuSkinnedModel
    {
        public List<CpuSkinnedModelPart> Parts;
        public SkinningData SkinningData;

        public CpuSkinnedModel(List<CpuSkinnedModelPart> parts, SkinningData skinningData)
        {
            Parts = parts;
            SkinningData = skinningData;
        }
    }

    /// <summary>
    /// A vertex as the pipeline stored it, in bind pose, with four bone indices and weights.
    /// </summary>
    public struct CpuVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public byte[] BlendIndices;
        public Vector4 BlendWeights;
    }

    public class CpuSkinnedModelPart
    {
        public BasicEffect Effect;

        CpuVertex[] vertices;
        VertexPositionNormalTexture[] skinned;
        DynamicVertexBuffer vertexBuffer;
        IndexBuffer indexBuffer;
        int primitiveCount;

        public CpuSkinnedModelPart(GraphicsDevice device, CpuVertex[] vertices, int[] indices, BasicEffect effect)
        {
            this.vertices = vertices;
            Effect = effect;
            skinned = new VertexPositionNormalTexture[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                skinned[i] = new VertexPositionNormalTexture(vertices[i].Position, vertices[i].Normal, vertices[i].TextureCoordinate);
            }
            vertexBuffer = new DynamicVertexBuffer(device, typeof(VertexPositionNormalTexture), vertices.Length, BufferUsage.WriteOnly);
            vertexBuffer.SetData(skinned);
            indexBuffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, indices.Length, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices);
            primitiveCount = indices.Length / 3;
        }

        /// <summary>
        /// Skins every vertex with the given skin transforms, one per bone.
        /// </summary>
        public void SetBones(Matrix[] bones)
        {
            for (int i = 0; i < vertices.Length; i++)
            {
                CpuVertex v = vertices[i];
                Matrix m = bones[v.BlendIndices[0]] * v.BlendWeights.X
                    + bones[v.BlendIndices[1]] * v.BlendWeights.Y
                    + bones[v.BlendIndices[2]] * v.BlendWeights.Z
                    + bones[v.BlendIndices[3]] * v.BlendWeights.W;

                skinned[i].Position = Vector3.Transform(v.Position, m);
                Vector3 normal = Vector3.TransformNormal(v.Normal, m);
                if (normal.LengthSquared() > 0)
                {
                    normal.Normalize();
                }
                skinned[i].Normal = normal;
            }
            vertexBuffer.SetData(skinned, 0, skinned.Length, SetDataOptions.Discard);
        }

        public void Draw()
        {
            GraphicsDevice device = vertexBuffer.GraphicsDevice;
            device.SetVertexBuffer(vertexBuffer);
            device.Indices = indexBuffer;
            foreach (EffectPass pass in Effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, primitiveCount);
            }
        }
    }

    /// <summary>
    /// Reads what the pipeline's CpuSkinnedModelWriter wrote, in the same order.
    /// </summary>
    public class CpuSkinnedModelReader : ContentTypeReader<CpuSkinnedModel>
    {
        protected override CpuSkinnedModel Read(ContentReader input, CpuSkinnedModel existingInstance)
        {
            GraphicsDevice device = ((IGraphicsDeviceService)input.ContentManager.ServiceProvider
                .GetService(typeof(IGraphicsDeviceService))).GraphicsDevice;

            List<CpuSkinnedModelPart> parts = new List<CpuSkinnedModelPart>();
            int partCount = input.ReadInt32();
            for (int p = 0; p < partCount; p++)
            {
                CpuVertex[] vertices = new CpuVertex[input.ReadInt32()];
                for (int i = 0; i < vertices.Length; i++)
                {
                    vertices[i].Position = input.ReadVector3();
                    vertices[i].Normal = input.ReadVector3();
                    vertices[i].TextureCoordinate = input.ReadVector2();
                    vertices[i].BlendIndices = input.ReadBytes(4);
                    vertices[i].BlendWeights = input.ReadVector4();
                }
                int[] indices = new int[input.ReadInt32()];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices[i] = input.ReadInt32();
                }
                BasicEffect effect = new BasicEffect(device);
                effect.DiffuseColor = input.ReadVector3();
                parts.Add(new CpuSkinnedModelPart(device, vertices, indices, effect));
            }

            Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
            int clipCount = input.ReadInt32();
            for (int c = 0; c < clipCount; c++)
            {
                string name = input.ReadString();
                TimeSpan duration = new TimeSpan(input.ReadInt64());
                List<Keyframe> keyframes = new List<Keyframe>();
                int keyCount = input.ReadInt32();
                for (int k = 0; k < keyCount; k++)
                {
                    int bone = input.ReadInt32();
                    TimeSpan time = new TimeSpan(input.ReadInt64());
                    keyframes.Add(new Keyframe(bone, time, input.ReadMatrix()));
                }
                clips.Add(name, new AnimationClip(duration, keyframes));
            }

            List<Matrix> bindPose = new List<Matrix>();
            List<Matrix> inverseBindPose = new List<Matrix>();
            List<int> hierarchy = new List<int>();
            int boneCount = input.ReadInt32();
            for (int b = 0; b < boneCount; b++)
            {
                bindPose.Add(input.ReadMatrix());
                inverseBindPose.Add(input.ReadMatrix());
                hierarchy.Add(input.ReadInt32());
            }

            return new CpuSkinnedModel(parts, new SkinningData(clips, bindPose, inverseBindPose, hierarchy));
        }
    }
}
