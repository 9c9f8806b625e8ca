// Stand-in for the XNA Framework's graphics types (Microsoft.Xna.Framework.Graphics), which need a
// GPU and effects compiled on Windows: a plain device that draws nothing and keeps what it is
// given. An Effect takes its parameter and technique names from the declarations in its .fx
// source, compiling nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum PrimitiveType
    {
        TriangleList,
    }

    public enum TextureAddressMode
    {
        Clamp,
    }

    public enum SetDataOptions
    {
        None,
    }

    public class GraphicsDevice
    {
    }

    public class VertexDeclaration
    {
    }

    public class IndexBuffer
    {
    }

    public class Texture
    {
        public Texture(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Keeps the vertices given to it, up to the size in bytes it was made with.
    /// </summary>
    public class VertexBuffer
    {
        private int _sizeInBytes;
        private Array _data;

        public VertexBuffer(int sizeInBytes)
        {
            _sizeInBytes = sizeInBytes;
        }

        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct
        {
            if (elementCount * Unsafe.SizeOf<T>() > _sizeInBytes)
            {
                throw new InvalidOperationException("more vertices than the buffer holds");
            }
            _data = new T[elementCount];
            Array.Copy(data, startIndex, _data, 0, elementCount);
        }

        public void GetData<T>(T[] data) where T : struct
        {
            Array.Copy(_data, data, Math.Min(_data.Length, data.Length));
        }
    }

    public class EffectParameter
    {
        public EffectParameter(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The last value set, as the shader would receive it.
        /// </summary>
        public object Value { get; private set; }

        public void SetValue(Matrix value)
        {
            Value = value;
        }

        public void SetValue(Vector4 value)
        {
            Value = value;
        }

        public void SetValue(float value)
        {
            Value = value;
        }

        public void SetValue(Texture value)
        {
            Value = value;
        }
    }

    public class EffectTechnique
    {
        public EffectTechnique(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Effect
    {
        private static readonly Regex _parameterDeclaration = new Regex(@"^(?:float[1-4]?(?:x[1-4])?|texture)\s+(\w+)\s*[:;=<]", RegexOptions.Multiline);
        private static readonly Regex _techniqueDeclaration = new Regex(@"^technique\s+(\w+)", RegexOptions.Multiline);

        /// <summary>
        /// Reads the top-level parameter and technique declarations of the effect's source.
        /// </summary>
        public Effect(GraphicsDevice graphicsDevice, string effectSource)
        {
            foreach (Match match in _parameterDeclaration.Matches(effectSource))
            {
                Parameters[match.Groups[1].Value] = new EffectParameter(match.Groups[1].Value);
            }
            foreach (Match match in _techniqueDeclaration.Matches(effectSource))
            {
                Techniques[match.Groups[1].Value] = new EffectTechnique(match.Groups[1].Value);
            }
        }

        public Dictionary<string, EffectParameter> Parameters { get; } = new Dictionary<string, EffectParameter>();

        /// <summary>
        /// Looking up a name the effect doesn't declare throws.
        /// </summary>
        public Dictionary<string, EffectTechnique> Techniques { get; } = new Dictionary<string, EffectTechnique>();

        public EffectTechnique CurrentTechnique { get; set; }
    }
}
