// Stand-in for the DirectX SDK sample framework (GraphicsUtility, GraphicsFont, GraphicsMesh): no rendering or audio output.
using System.Drawing;
using System.IO;
using Microsoft.DirectX.Direct3D;

public static class GraphicsUtility
{
    /// <summary>Loads a texture file (mip chain, managed pool); a missing file raises MediaNotFoundException.</summary>
    public static Texture CreateTexture(Device device, string textureFilename, Format format)
    {
        if (!File.Exists(textureFilename.Replace('\\', '/'))) throw new MediaNotFoundException(textureFilename);
        return TextureLoader.FromFile(device, textureFilename, -1, -1, 0, Usage.None, format, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
    }

    public static Texture CreateTexture(Device device, string textureFilename) => CreateTexture(device, textureFilename, Format.Unknown);
}

/// <summary>Text on the 3D view: draws through a Direct3D font (which draws nothing in the stand-in).</summary>
public class GraphicsFont
{
    readonly System.Drawing.Font systemFont;
    Microsoft.DirectX.Direct3D.Font font;

    public GraphicsFont(string fontName, FontStyle style)
    {
        systemFont = new System.Drawing.Font(fontName, 12, style);
    }

    public void InitializeDeviceObjects(Device device)
    {
        font = new Microsoft.DirectX.Direct3D.Font(device, systemFont);
    }

    public void DrawText(float x, float y, Color color, string text)
    {
        if (font != null) font.DrawText(null, text, new Point((int)x, (int)y), color);
    }
}

/// <summary>A mesh loaded from an .x file with its materials and textures.</summary>
public class GraphicsMesh : System.IDisposable
{
    public Mesh SystemMesh;
    public Mesh LocalMesh;
    public Texture[] Textures = new Texture[0];
    public Material[] Materials = new Material[0];

    public VertexBuffer SystemVertexBuffer => SystemMesh.VertexBuffer;

    /// <summary>Loads path + file; texture names are looked up beside it. A missing file raises MediaNotFoundException.</summary>
    public void Create(Device device, MeshFlags flags, string mediaPath, string fileName)
    {
        string file = Path.Combine(mediaPath ?? string.Empty, fileName);
        if (!File.Exists(file.Replace('\\', '/'))) throw new MediaNotFoundException(file);
        ExtendedMaterial[] materials;
        SystemMesh = Mesh.FromFile(file, flags, device, out materials);
        LocalMesh = SystemMesh.Clone(flags, SystemMesh.VertexFormat, device);
        Textures = new Texture[materials.Length];
        Materials = new Material[materials.Length];
        string folder = Path.GetDirectoryName(file.Replace('\\', '/'));
        for (int i = 0; i < materials.Length; i++)
        {
            Materials[i] = materials[i].Material3D;
            Materials[i].Ambient = Materials[i].Diffuse;
            if (!string.IsNullOrEmpty(materials[i].TextureFilename))
                Textures[i] = GraphicsUtility.CreateTexture(device, Path.Combine(folder, materials[i].TextureFilename.Replace('\\', '/')));
        }
    }

    /// <summary>Sets each subset's material and texture and draws it.</summary>
    public void Render(Device device)
    {
        Mesh mesh = LocalMesh ?? SystemMesh;
        if (mesh == null) return;
        for (int i = 0; i < Materials.Length; i++)
        {
            device.Material = Materials[i];
            device.SetTexture(0, Textures[i]);
            mesh.DrawSubset(i);
        }
    }

    public void Dispose()
    {
        foreach (Texture t in Textures) if (t != null) t.Dispose();
        if (LocalMesh != null) LocalMesh.Dispose();
        if (SystemMesh != null) SystemMesh.Dispose();
        LocalMesh = SystemMesh = null;
    }
}
