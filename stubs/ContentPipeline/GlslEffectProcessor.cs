/*
 * Stand-in for MonoGame's effect compiler, which needs Windows' shader compiler under Wine and
 * cannot run here. It compiles nothing: it packs an effect written in plain GLSL (a .glfx file in
 * Content/) into MonoGame's compiled effect format (MGFX version 10, OpenGL profile), with one
 * technique of one pass, which the built-in effect writer puts into the .xnb.
 *
 * A .glfx file holds declaration lines, then the GLSL of each stage after a line "[vertex]" or
 * "[pixel]" ('#' starts a comment among the declarations):
 *   parameter <vertex|pixel> <Name> <float|float2|float4|matrix> [array length]
 *   texture <Name> <slot> <GLSL sampler name>     (a Texture2D parameter bound to that slot)
 *   attribute <GLSL name> <VertexElementUsage> <usage index>
 * Each stage's numeric parameters fill its uniform array (vs_uniforms_vec4 or ps_uniforms_vec4) in
 * the order declared, each from a new vec4 register: a float or vector takes one register an
 * element, a matrix four (its columns). A pass without a vertex stage keeps SpriteBatch's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Graphics;

namespace PipelineStandIns
{
    public class GlslEffectSource
    {
        public string Name;
        public string Text;
    }

    [ContentImporter(".glfx", DisplayName = "GLSL Effect Importer", DefaultProcessor = "GlslEffectProcessor")]
    public class GlslEffectImporter : ContentImporter<GlslEffectSource>
    {
        public override GlslEffectSource Import(string filename, ContentImporterContext context)
        {
            return new GlslEffectSource { Name = Path.GetFileNameWithoutExtension(filename), Text = File.ReadAllText(filename) };
        }
    }

    [ContentProcessor(DisplayName = "GLSL Effect Packer")]
    public class GlslEffectProcessor : ContentProcessor<GlslEffectSource, CompiledEffectContent>
    {
        class Parameter
        {
            public string Name;
            public bool Vertex;
            public string Type;
            public int Elements;
            public int Register;
            public int Slot = -1;
            public string Sampler;
        }

        class Attribute
        {
            public string Name;
            public VertexElementUsage Usage;
            public int Index;
        }

        public override CompiledEffectContent Process(GlslEffectSource input, ContentProcessorContext context)
        {
            List<Parameter> parameters = new List<Parameter>();
            List<Attribute> attributes = new List<Attribute>();
            Dictionary<string, StringBuilder> stages = new Dictionary<string, StringBuilder>();
            StringBuilder stage = null;
            int[] registers = new int[2];

            foreach (string rawLine in input.Text.Replace("\r", "").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line == "[vertex]" || line == "[pixel]")
                {
                    stage = new StringBuilder();
                    stages[line.Trim('[', ']')] = stage;
                    continue;
                }
                if (stage != null)
                {
                    stage.Append(rawLine).Append('\n');
                    continue;
                }
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "parameter")
                {
                    Parameter p = new Parameter { Vertex = words[1] == "vertex", Name = words[2], Type = words[3] };
                    p.Elements = words.Length > 4 ? int.Parse(words[4]) : 0;
                    int stageIndex = p.Vertex ? 0 : 1;
                    p.Register = registers[stageIndex];
                    registers[stageIndex] += Math.Max(1, p.Elements) * (p.Type == "matrix" ? 4 : 1);
                    parameters.Add(p);
                }
                else if (words[0] == "texture")
                {
                    parameters.Add(new Parameter { Name = words[1], Type = "texture", Slot = int.Parse(words[2]), Sampler = words[3] });
                }
                else if (words[0] == "attribute")
                {
                    attributes.Add(new Attribute { Name = words[1], Usage = Enum.Parse<VertexElementUsage>(words[2]), Index = int.Parse(words[3]) });
                }
                else
                {
                    throw new InvalidContentException("Unknown declaration: " + line);
                }
            }
            if (!stages.ContainsKey("pixel"))
                throw new InvalidContentException(input.Name + " has no [pixel] stage.");

            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);

            // Constant buffers: one per stage that has numeric parameters.
            List<bool> buffers = new List<bool>();
            foreach (bool vertex in new[] { true, false })
            {
                if (registers[vertex ? 0 : 1] > 0 && stages.ContainsKey(vertex ? "vertex" : "pixel"))
                    buffers.Add(vertex);
            }
            w.Write(buffers.Count);
            foreach (bool vertex in buffers)
            {
                List<int> members = new List<int>();
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (parameters[i].Type != "texture" && parameters[i].Vertex == vertex)
                        members.Add(i);
                }
                w.Write(vertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4");
                w.Write((short)(registers[vertex ? 0 : 1] * 16));
                w.Write(members.Count);
                foreach (int i in members)
                {
                    w.Write(i);
                    w.Write((ushort)(parameters[i].Register * 16));
                }
            }

            // Shaders: the vertex stage (if any) first, then the pixel stage.
            List<bool> shaders = new List<bool>();
            if (stages.ContainsKey("vertex"))
                shaders.Add(true);
            shaders.Add(false);
            w.Write(shaders.Count);
            foreach (bool vertex in shaders)
            {
                w.Write(vertex);
                byte[] glsl = Encoding.ASCII.GetBytes(stages[vertex ? "vertex" : "pixel"].ToString());
                w.Write(glsl.Length);
                w.Write(glsl);

                List<int> samplers = new List<int>();
                for (int i = 0; i < parameters.Count && !vertex; i++)
                {
                    if (parameters[i].Type == "texture")
                        samplers.Add(i);
                }
                w.Write((byte)samplers.Count);
                foreach (int i in samplers)
                {
                    w.Write((byte)0); // SamplerType.Sampler2D
                    w.Write((byte)parameters[i].Slot);
                    w.Write((byte)parameters[i].Slot);
                    w.Write(false);
                    w.Write(parameters[i].Sampler);
                    w.Write((byte)i);
                }

                int buffer = buffers.IndexOf(vertex);
                w.Write((byte)(buffer < 0 ? 0 : 1));
                if (buffer >= 0)
                    w.Write((byte)buffer);

                List<Attribute> stageAttributes = vertex ? attributes : new List<Attribute>();
                w.Write((byte)stageAttributes.Count);
                foreach (Attribute a in stageAttributes)
                {
                    w.Write(a.Name);
                    w.Write((byte)a.Usage);
                    w.Write((byte)a.Index);
                    w.Write((short)0);
                }
            }

            w.Write(parameters.Count);
            foreach (Parameter p in parameters)
            {
                WriteParameter(w, p, p.Name, p.Elements);
            }

            // One technique with one pass.
            w.Write(1);
            w.Write("Technique1");
            w.Write(0);
            w.Write(1);
            w.Write("Pass1");
            w.Write(0);
            w.Write(shaders.Count == 2 ? 0 : -1);
            w.Write(shaders.Count - 1);
            w.Write(false);
            w.Write(false);
            w.Write(false);
            w.Flush();

            byte[] bodyBytes = body.ToArray();
            MemoryStream result = new MemoryStream();
            BinaryWriter r = new BinaryWriter(result);
            r.Write(Encoding.ASCII.GetBytes("MGFX"));
            r.Write((byte)10);
            r.Write((byte)0);
            r.Write(EffectKey(input.Name, bodyBytes));
            r.Write(bodyBytes);
            r.Write(Encoding.ASCII.GetBytes("MGFX"));
            r.Flush();
            return new CompiledEffectContent(result.ToArray());
        }

        static void WriteParameter(BinaryWriter w, Parameter p, string name, int elements)
        {
            bool texture = p.Type == "texture";
            int rows = texture ? 0 : p.Type == "matrix" ? 4 : 1;
            int columns = texture ? 0 : p.Type == "float" ? 1 : p.Type == "float2" ? 2 : 4;
            EffectParameterClass parameterClass = texture ? EffectParameterClass.Object
                : p.Type == "matrix" ? EffectParameterClass.Matrix
                : p.Type == "float" ? EffectParameterClass.Scalar : EffectParameterClass.Vector;

            w.Write((byte)parameterClass);
            w.Write((byte)(texture ? EffectParameterType.Texture2D : EffectParameterType.Single));
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write((byte)rows);
            w.Write((byte)columns);
            w.Write(elements);
            for (int e = 0; e < elements; e++)
            {
                WriteParameter(w, p, "", 0);
            }
            w.Write(0);
            if (elements == 0 && !texture)
            {
                for (int i = 0; i < rows * columns; i++)
                    w.Write(0f);
            }
        }

        /// <summary>
        /// The device caches effects by this key, so each effect's key comes from its name and bytes.
        /// </summary>
        static int EffectKey(string name, byte[] bytes)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
                hash = (hash ^ b) * 16777619;
            foreach (byte b in bytes)
                hash = (hash ^ b) * 16777619;
            return (int)hash;
        }
    }
}
