// Stand-in for MonoGame's effect compiler (mgfxc needs Wine here): turns an effect declaration
// into MGFX version 11 for OpenGL, the binary that MonoGame.Framework.DesktopGL 3.8.6 loads.
// A declaration has these lines ("//" starts a comment line):
//   parameter <Class> <Type> <rows> <columns> <Name> [<elements>]   (EffectParameterClass/Type names)
//   technique <Name>
//   pass <Name> <vertex shader or -> <pixel shader or ->
//   vertex <Name> / pixel <Name>, followed by GLSL 1.10 up to the next vertex/pixel line.
// In the GLSL a used parameter is a macro (arrays: Name(i)), a texture is a sampler2D of its name,
// an attribute is named by its semantic (POSITION0, TEXCOORD5, ...), and a vertex shader ends
// with MGFX_POSFIXUP. Only 4x4 matrices and 2D textures (in pixel shaders) are supported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Graphics;

namespace EffectCompiler
{
    [ContentProcessor(DisplayName = "Effect Declaration Processor")]
    public class EffectDeclarationProcessor : ContentProcessor<EffectContent, CompiledEffectContent>
    {
        class Parameter { public EffectParameterClass Class; public EffectParameterType Type; public int Rows, Columns, Elements; public string Name; }
        class Shader { public bool IsVertex; public string Name; public StringBuilder Code = new StringBuilder(); }

        static readonly Dictionary<string, VertexElementUsage> Semantics = new Dictionary<string, VertexElementUsage>
        {
            { "POSITION", VertexElementUsage.Position }, { "COLOR", VertexElementUsage.Color },
            { "TEXCOORD", VertexElementUsage.TextureCoordinate }, { "NORMAL", VertexElementUsage.Normal },
            { "BINORMAL", VertexElementUsage.Binormal }, { "TANGENT", VertexElementUsage.Tangent },
            { "BLENDINDICES", VertexElementUsage.BlendIndices }, { "BLENDWEIGHT", VertexElementUsage.BlendWeight },
        };

        public override CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            var parameters = new List<Parameter>();
            var shaders = new List<Shader>();
            var techniques = new List<KeyValuePair<string, List<string[]>>>();
            string[] lines = input.EffectCode.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] t = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                bool shaderHeader = t.Length == 2 && (t[0] == "vertex" || t[0] == "pixel");
                if (shaders.Count > 0 && !shaderHeader)
                    shaders[shaders.Count - 1].Code.Append(lines[i]).Append('\n');
                else if (shaderHeader)
                    shaders.Add(new Shader { IsVertex = t[0] == "vertex", Name = t[1] });
                else if ((t.Length == 6 || t.Length == 7) && t[0] == "parameter")
                    parameters.Add(new Parameter
                    {
                        Class = Enum.Parse<EffectParameterClass>(t[1]), Type = Enum.Parse<EffectParameterType>(t[2]),
                        Rows = int.Parse(t[3]), Columns = int.Parse(t[4]), Name = t[5], Elements = t.Length == 7 ? int.Parse(t[6]) : 0,
                    });
                else if (t.Length == 2 && t[0] == "technique")
                    techniques.Add(new KeyValuePair<string, List<string[]>>(t[1], new List<string[]>()));
                else if (t.Length == 4 && t[0] == "pass" && techniques.Count > 0)
                    techniques[techniques.Count - 1].Value.Add(t);
                else if (t.Length > 0 && !t[0].StartsWith("//"))
                    throw new InvalidContentException("Unknown declaration: " + lines[i], new ContentIdentity(input.Identity.SourceFilename, null, (i + 1).ToString()));
            }

            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            var buffers = new List<List<int>>();
            var shaderBytes = new MemoryStream();
            var sw = new BinaryWriter(shaderBytes);
            foreach (Shader s in shaders)
                WriteShader(sw, s, parameters, buffers, Path.GetFileName(input.Identity.SourceFilename));

            // Constant buffers: name, size, then (parameter index, byte offset) pairs.
            w.Write(buffers.Count);
            foreach (List<int> b in buffers)
            {
                w.Write(b[0] == 1 ? "vs_uniforms_vec4" : "ps_uniforms_vec4");
                w.Write((short)b[1]);
                w.Write((b.Count - 2) / 2);
                for (int i = 2; i < b.Count; i += 2)
                {
                    w.Write(b[i]);
                    w.Write((ushort)b[i + 1]);
                }
            }
            w.Write(shaders.Count);
            w.Write(shaderBytes.ToArray());

            w.Write(parameters.Count);
            foreach (Parameter p in parameters)
                WriteParameter(w, p, p.Name, p.Elements);

            w.Write(techniques.Count);
            foreach (var technique in techniques)
            {
                w.Write(technique.Key);
                w.Write(0);
                w.Write(technique.Value.Count);
                foreach (string[] pass in technique.Value)
                {
                    w.Write(pass[1]);
                    w.Write(0);
                    w.Write(pass[2] == "-" ? -1 : shaders.FindIndex(s => s.Name == pass[2] && s.IsVertex));
                    w.Write(pass[3] == "-" ? -1 : shaders.FindIndex(s => s.Name == pass[3] && !s.IsVertex));
                    w.Write(false); // no blend, depth-stencil or rasterizer state in the pass
                    w.Write(false);
                    w.Write(false);
                }
            }

            // The runtime caches effects by this key, so it is a hash of the body (FNV-1a).
            byte[] bodyBytes = body.ToArray();
            uint key = 2166136261;
            foreach (byte b in bodyBytes)
                key = (key ^ b) * 16777619;
            var output = new MemoryStream();
            var o = new BinaryWriter(output);
            o.Write(Encoding.ASCII.GetBytes("MGFX"));
            o.Write((byte)11);
            o.Write((byte)0);
            o.Write((int)key);
            o.Write(bodyBytes);
            o.Write(Encoding.ASCII.GetBytes("MGFX"));
            return new CompiledEffectContent(output.ToArray());
        }

        /// <summary>
        /// Writes one shader: its GLSL with a generated preamble (uniform array, parameter macros,
        /// samplers, posFixup), its samplers, its constant buffer and its attributes.
        /// </summary>
        static void WriteShader(BinaryWriter w, Shader s, List<Parameter> parameters, List<List<int>> buffers, string sourceFile)
        {
            string code = s.Code.ToString();
            string uniforms = s.IsVertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4";
            var glsl = new StringBuilder("#ifdef GL_ES\nprecision mediump float;\nprecision mediump int;\n#endif\n");
            var macros = new StringBuilder();
            var buffer = new List<int> { s.IsVertex ? 1 : 0, 0 };
            var samplers = new List<int>();
            int register = 0;
            for (int pi = 0; pi < parameters.Count; pi++)
            {
                Parameter p = parameters[pi];
                if (!Regex.IsMatch(code, @"\b" + p.Name + @"\b"))
                    continue;
                if (p.Class == EffectParameterClass.Object)
                {
                    glsl.Append("uniform sampler2D " + p.Name + ";\n");
                    samplers.Add(pi);
                    continue;
                }
                // A 4x4 matrix takes 4 registers (register k holds column k), anything else 1;
                // array elements follow each other.
                int stride = p.Class == EffectParameterClass.Matrix ? p.Columns : 1;
                int first = register;
                Func<int, string> r = k => uniforms + "[" + (first + k) + (p.Elements > 0 ? "+" + stride + "*(i)]" : "]");
                string value = p.Class == EffectParameterClass.Matrix ? "mat4(" + r(0) + "," + r(1) + "," + r(2) + "," + r(3) + ")"
                    : p.Class == EffectParameterClass.Vector ? r(0) + (p.Columns == 4 ? "" : ".xyzw".Substring(0, p.Columns + 1))
                    : p.Type == EffectParameterType.Bool ? r(0) + ".x != 0.0" : r(0) + ".x";
                macros.Append("#define " + p.Name + (p.Elements > 0 ? "(i) (" : " (") + value + ")\n");
                buffer.Add(pi);
                buffer.Add(register * 16);
                register += stride * Math.Max(1, p.Elements);
            }
            if (register > 0)
            {
                glsl.Append("uniform vec4 " + uniforms + "[" + register + "];\n");
                buffer[1] = register * 16;
                buffers.Add(buffer);
            }
            if (s.IsVertex)
                glsl.Append("uniform vec4 posFixup;\n#define MGFX_POSFIXUP gl_Position.y = gl_Position.y * posFixup.y; " +
                    "gl_Position.xy += posFixup.zw * gl_Position.ww; gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n");
            byte[] source = Encoding.ASCII.GetBytes(glsl.Append(macros).Append(code).ToString());

            w.Write(s.IsVertex);
            w.Write(sourceFile);
            w.Write(s.Name);
            w.Write(source.Length);
            w.Write(source);
            w.Write((byte)samplers.Count);
            foreach (int pi in samplers)
            {
                // The texture and sampler slot is the parameter's place among the effect's textures.
                byte slot = (byte)parameters.Take(pi).Count(p => p.Class == EffectParameterClass.Object);
                w.Write((byte)0);
                w.Write(slot);
                w.Write(slot);
                w.Write(false);
                w.Write(parameters[pi].Name);
                w.Write((byte)pi);
            }
            w.Write((byte)(register > 0 ? 1 : 0));
            if (register > 0)
                w.Write((byte)(buffers.Count - 1));
            MatchCollection attributes = Regex.Matches(code, @"attribute\s+\w+\s+([A-Z]+)(\d+)\s*;");
            w.Write((byte)attributes.Count);
            foreach (Match a in attributes)
            {
                w.Write(a.Groups[1].Value + a.Groups[2].Value);
                w.Write((byte)Semantics[a.Groups[1].Value]);
                w.Write(byte.Parse(a.Groups[2].Value));
                w.Write((short)0);
            }
        }

        /// <summary>
        /// Writes a parameter with its array elements; values (all zero) are stored as floats on GL.
        /// </summary>
        static void WriteParameter(BinaryWriter w, Parameter p, string name, int elements)
        {
            w.Write((byte)p.Class);
            w.Write((byte)p.Type);
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write((byte)p.Rows);
            w.Write((byte)p.Columns);
            w.Write(elements);
            for (int i = 0; i < elements; i++)
                WriteParameter(w, p, "", 0);
            w.Write(0);
            if (elements == 0 && p.Class != EffectParameterClass.Object)
                w.Write(new byte[4 * p.Rows * p.Columns]);
        }
    }
}
