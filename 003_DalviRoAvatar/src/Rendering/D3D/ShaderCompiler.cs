/*
 * Compiles HLSL text into Direct3D 11 vertex and pixel shaders and caches them by key, with the
 * source text itself read from the assembly's embedded resources and cached by file name. A caller
 * gets the text from ShaderLibrary, usually through Combined so that a shared header comes first,
 * and passes it to VertexShader or PixelShader. After VertexShader has succeeded for a key,
 * VertexBytecode returns that shader's bytecode, which input layout creation needs. Failures do
 * not throw: they return null, write the message to LastError and log it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalviRo.Avatar.Util;
using SharpGen.Runtime;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>
    /// Compila gli shader con D3DCompile e li tiene per chiave.
    /// </summary>
    internal sealed class ShaderCompiler : IDisposable
    {
        /// <summary>
        /// Set by each failure and not reset on success, so read it only right after a call has
        /// returned null.
        /// </summary>
        public string LastError { get; private set; } = "";

        private readonly ID3D11Device _device;
        private readonly string _vsProfile;
        private readonly string _psProfile;

        private readonly Dictionary<string, ID3D11VertexShader> _vs = new Dictionary<string, ID3D11VertexShader>();
        private readonly Dictionary<string, ID3D11PixelShader> _ps = new Dictionary<string, ID3D11PixelShader>();
        private readonly Dictionary<string, byte[]> _bytecode = new Dictionary<string, byte[]>();

        public ShaderCompiler(ID3D11Device device, FeatureLevel level)
        {
            _device = device;

            // Shader model 5 dal livello 11_0, altrimenti 4_0.
            bool shaderModel5 = level >= FeatureLevel.Level_11_0;
            _vsProfile = shaderModel5 ? "vs_5_0" : "vs_4_0";
            _psProfile = shaderModel5 ? "ps_5_0" : "ps_4_0";
        }

        public ID3D11VertexShader VertexShader(string key, string source, string entry)
        {
            ID3D11VertexShader shader;
            // A cache hit ignores source and entry, so a different shader compiled later under the
            // same key gets the earlier instance back.
            if (_vs.TryGetValue(key, out shader))
            {
                return shader;
            }

            byte[] bytecode = Compile(source, entry, key, _vsProfile);
            if (bytecode == null)
            {
                return null;
            }

            try
            {
                shader = _device.CreateVertexShader(bytecode);
                _vs[key] = shader;
                // Only vertex bytecode is kept, because an input layout is validated against the
                // vertex shader's input signature.
                _bytecode[key] = bytecode;
                return shader;
            }
            catch (Exception ex)
            {
                LastError = "CreateVertexShader(" + key + "): " + ex.Message;
                Log.Warn("D3D11: " + LastError);
                return null;
            }
        }

        public ID3D11PixelShader PixelShader(string key, string source, string entry)
        {
            ID3D11PixelShader shader;
            if (_ps.TryGetValue(key, out shader))
            {
                return shader;
            }

            byte[] bytecode = Compile(source, entry, key, _psProfile);
            if (bytecode == null)
            {
                return null;
            }

            try
            {
                shader = _device.CreatePixelShader(bytecode);
                _ps[key] = shader;
                return shader;
            }
            catch (Exception ex)
            {
                LastError = "CreatePixelShader(" + key + "): " + ex.Message;
                Log.Warn("D3D11: " + LastError);
                return null;
            }
        }

        public byte[] VertexBytecode(string key)
        {
            byte[] bytecode;
            // Null when the key was never compiled as a vertex shader or its compilation failed.
            return _bytecode.TryGetValue(key, out bytecode) ? bytecode : null;
        }

        private byte[] Compile(string source, string entry, string name, string profile)
        {
            try
            {
                Blob bytecode, errors;
                // Row-major packing lets matrix constants be read in the row order that
                // System.Numerics stores them in, with no transpose on upload.
                ShaderFlags flags = ShaderFlags.PackMatrixRowMajor | ShaderFlags.EnableStrictness;
                flags |= ShaderFlags.OptimizationLevel3;

                Result result = Compiler.Compile(source, null, null, entry, name, profile, flags, EffectFlags.None,
                    out bytecode, out errors);

                // The error blob's text is preferred; without it, the HRESULT's description is
                // used as the message.
                if (result.Failure || bytecode == null)
                {
                    string message = errors != null ? errors.AsString() : result.ToString();
                    LastError = "compilazione di " + name + " fallita:\n" + message;
                    Log.Warn("D3D11: " + LastError);
                    if (errors != null) { errors.Dispose(); }
                    if (bytecode != null) { bytecode.Dispose(); }
                    return null;
                }

                // On success the errors blob may still hold warnings; these are logged but do not
                // stop the shader from being used.
                if (errors != null)
                {
                    string warning = errors.AsString();
                    if (!string.IsNullOrWhiteSpace(warning))
                    {
                        Log.Info("D3D11: " + name + " compilato con avvisi:\n" + warning);
                    }
                    errors.Dispose();
                }

                // The bytes are copied out before the blob is disposed, so the returned array
                // outlives the native buffer.
                byte[] compiled = bytecode.AsBytes();
                bytecode.Dispose();
                return compiled;
            }
            catch (Exception ex)
            {
                LastError = "compilazione di " + name + ": " + ex.Message;
                Log.Warn("D3D11: " + LastError);
                return null;
            }
        }

        public void Dispose()
        {
            // After disposal the caches are empty, so a later request for a key compiles that
            // shader again.
            foreach (ID3D11VertexShader shader in _vs.Values) { try { shader.Dispose(); } catch { } }
            foreach (ID3D11PixelShader shader in _ps.Values) { try { shader.Dispose(); } catch { } }
            _vs.Clear();
            _ps.Clear();
            _bytecode.Clear();
        }
    }

    /// <summary>
    /// Gli shader stanno fra le risorse incorporate dell'assembly, cercate per nome di file.
    /// </summary>
    internal static class ShaderLibrary
    {
        /// <summary>
        /// Missing files are cached as null as well, so a failed lookup is not repeated and stays
        /// failed for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        /// <summary>
        /// L'intestazione seguita dal corpo, con #line 1 perché i numeri di riga restino quelli del corpo.
        /// </summary>
        public static string Combined(string header, string body)
        {
            string includes = Source(header);
            string shader = Source(body);
            if (shader == null)
            {
                return null;
            }
            // A missing header is tolerated and the body is returned alone; a missing body gives
            // null even when the header exists.
            return includes == null ? shader : includes + "\n#line 1\n" + shader;
        }

        public static string Source(string fileName)
        {
            string cached;
            if (_cache.TryGetValue(fileName, out cached))
            {
                return cached;
            }

            try
            {
                Assembly assembly = typeof(ShaderLibrary).Assembly;
                // Resource names carry their folder as dotted prefixes, so a name such as
                // Shaders.Scene.hlsl matches on its ".Scene.hlsl" suffix, ignoring case. The first
                // matching name in the listing is the one used.
                string wanted = "." + fileName;
                string found = null;
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        found = name;
                        break;
                    }
                }

                if (found == null)
                {
                    Log.Warn("Shader non trovato fra le risorse: " + fileName);
                    _cache[fileName] = null;
                    return null;
                }

                // The reader uses its default encoding detection; the text read here is cached and
                // shared by all later callers.
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(found))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    string text = reader.ReadToEnd();
                    _cache[fileName] = text;
                    return text;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Shader " + fileName + ": " + ex.Message);
                _cache[fileName] = null;
                return null;
            }
        }
    }
}
