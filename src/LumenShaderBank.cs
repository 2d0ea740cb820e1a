/*
 * Builds the shared procedural meshes (a cone, two unit quads in different planes and a unit cube)
 * and holds shader and mesh references behind read-only properties. It also switches shader
 * keywords for stereo rendering. Each mesh builder fills managed arrays, hands them to the mesh as
 * Il2CppStructArray values, sets explicit bounds, hides the mesh from saving and the hierarchy,
 * and uploads it with the CPU copy released. The stereo check reports true only when XR is
 * enabled, a device is active and the eye texture has a width.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.XR;

namespace QuestLumen;

public static partial class LumenShaderBank
{
    private static bool _loaded;
    private static bool _attempted;

    /// <summary>
    /// Setters are private, so only code inside LumenShaderBank can assign these shaders and
    /// meshes; outside callers can only read them.
    /// </summary>
    public static Shader PostFXShader          { get; private set; }
    public static Shader VolumetricBeamShader  { get; private set; }
    public static Shader ContactShadowShader   { get; private set; }
    public static Shader RealtimeShadowShader  { get; private set; }
    public static Shader LckScreenShader       { get; private set; }
    public static Shader NV12PackShader        { get; private set; }

    public static Mesh SharedConeMesh    { get; private set; }
    public static Mesh SharedQuadMesh    { get; private set; }
    public static Mesh SharedXYQuadMesh  { get; private set; }
    public static Mesh SharedCubeMesh    { get; private set; }

    public static bool IsHeadsetStereoActive
    {
        get
        {
            // Any exception from the XRSettings queries is caught and treated as no active stereo,
            // so callers get false instead of a throw.
            try
            {
                return XRSettings.enabled && XRSettings.isDeviceActive && XRSettings.eyeTextureWidth > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    // Sets stereo/procedural keywords for the active render mode.
    // Multiview is capability-gated; instancing is the fallback path.
    public static void ConfigureStereoKeywords(Material mat, bool stereo, bool procedural = false)
    {
        // Returns early both for a null reference and for a managed wrapper whose native pointer
        // is zero.
        if (mat == null || mat.Pointer == System.IntPtr.Zero) return;

        // Both stereo keywords are cleared first, so at most one is enabled after the call. A
        // material switched from stereo back to mono also loses the keyword it had before.
        mat.DisableKeyword("QL_MULTIVIEW");
        mat.DisableKeyword("QL_INSTANCING");

        if (procedural)
        {
            mat.EnableKeyword("QL_PROCEDURAL");
        }
        else
        {
            mat.DisableKeyword("QL_PROCEDURAL");
        }

        // Multi-pass renders each eye in its own pass, so it gets no stereo keyword. Single-pass
        // modes get QL_MULTIVIEW when the device supports multiview, and QL_INSTANCING otherwise.
        if (stereo && XRSettings.enabled && XRSettings.stereoRenderingMode != XRSettings.StereoRenderingMode.MultiPass)
        {
            mat.EnableKeyword(SystemInfo.supportsMultiview ? "QL_MULTIVIEW" : "QL_INSTANCING");
        }
    }

    private static Mesh BuildVolumetricConeMesh(int segments)
    {
        // Each ring step has two vertices, and step `segments` repeats the position of step 0 with
        // u = 1 so the texture wraps without a jump. For segments = 16 that gives 34 vertices and
        // 96 triangle indices.
        int vertexCount = (segments + 1) * 2;

        Vector3[] verticesData = new Vector3[vertexCount];
        Vector3[] normalsData = new Vector3[vertexCount];
        Vector2[] uvData = new Vector2[vertexCount];
        int[] trianglesData = new int[segments * 6];

        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            float angle = t * Mathf.PI * 2f;
            float x = Mathf.Cos(angle);
            float y = Mathf.Sin(angle);

            Vector3 ring = new Vector3(x, y, 0f);
            // The normal is the ring direction tilted toward -Z and normalized. The narrow and
            // wide vertices at the same angle therefore share one outward normal.
            Vector3 outward = new Vector3(x, y, -0.32f).normalized;

            // Even indices are the narrow end: a ring of radius 0.025 at z = 0 with v = 0. Odd
            // indices are the wide end: radius 1 at z = 1 with v = 1.
            verticesData[i * 2] = ring * 0.025f;
            normalsData[i * 2] = outward;
            uvData[i * 2] = new Vector2(t, 0f);

            verticesData[i * 2 + 1] = ring + Vector3.forward;
            normalsData[i * 2 + 1] = outward;
            uvData[i * 2 + 1] = new Vector2(t, 1f);
        }

        for (int i = 0; i < segments; i++)
        {
            // Step i spans vertices v to v + 3, the narrow and wide vertices of steps i and i + 1,
            // and joins them with two triangles. At the last step v + 3 is 2 * segments + 1, the
            // final vertex.
            int v = i * 2;
            int tri = i * 6;
            trianglesData[tri] = v;
            trianglesData[tri + 1] = v + 1;
            trianglesData[tri + 2] = v + 2;
            trianglesData[tri + 3] = v + 2;
            trianglesData[tri + 4] = v + 1;
            trianglesData[tri + 5] = v + 3;
        }

        Mesh mesh = new Mesh();
        mesh.name = "QuestLumen_VolumetricCone";
        mesh.vertices = new Il2CppStructArray<Vector3>(verticesData);
        mesh.normals = new Il2CppStructArray<Vector3>(normalsData);
        mesh.uv = new Il2CppStructArray<Vector2>(uvData);
        mesh.triangles = new Il2CppStructArray<int>(trianglesData);
        // The box is centred at z = 0.5 and covers radius 1 with some margin, enclosing the cone
        // from z = 0 to z = 1.
        mesh.bounds = new Bounds(new Vector3(0f, 0f, 0.5f), new Vector3(2.2f, 2.2f, 1.2f));
        mesh.hideFlags = HideFlags.HideAndDontSave;
        // Passing true drops the CPU-side copy, so this mesh's vertex data cannot be read back
        // from script later.
        mesh.UploadMeshData(true);

        return mesh;
    }

    private static Mesh BuildUnitQuadMesh()
    {
        // A one-unit square in the y = 0 plane facing +Y, centred on the origin.
        Vector3[] verticesData = new Vector3[]
        {
            new Vector3(-0.5f, 0f, -0.5f),
            new Vector3(-0.5f, 0f, 0.5f),
            new Vector3(0.5f, 0f, 0.5f),
            new Vector3(0.5f, 0f, -0.5f)
        };

        Vector3[] normalsData = new Vector3[]
        {
            Vector3.up,
            Vector3.up,
            Vector3.up,
            Vector3.up
        };

        Vector2[] uvData = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(1f, 0f)
        };

        int[] trianglesData = new int[]
        {
            0, 1, 2,
            0, 2, 3
        };

        Mesh mesh = new Mesh();
        mesh.name = "QuestLumen_ContactQuad";
        mesh.vertices = new Il2CppStructArray<Vector3>(verticesData);
        mesh.normals = new Il2CppStructArray<Vector3>(normalsData);
        mesh.uv = new Il2CppStructArray<Vector2>(uvData);
        mesh.triangles = new Il2CppStructArray<int>(trianglesData);
        // The 0.2 height gives the otherwise flat quad a box with some thickness.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 0.2f, 1.2f));
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.UploadMeshData(true);

        return mesh;
    }

    private static Mesh BuildUnitXYQuadMesh()
    {
        // The same square turned into the z = 0 plane, with every normal along +Z.
        Vector3[] verticesData = new Vector3[]
        {
            new Vector3(-0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f),
            new Vector3(0.5f, -0.5f, 0f)
        };

        Vector3[] normalsData = new Vector3[]
        {
            Vector3.forward,
            Vector3.forward,
            Vector3.forward,
            Vector3.forward
        };

        Vector2[] uvData = new Vector2[]
        {
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(1f, 0f)
        };

        int[] trianglesData = new int[]
        {
            0, 1, 2,
            0, 2, 3
        };

        Mesh mesh = new Mesh();
        mesh.name = "QuestLumen_ShadowPlaneQuad";
        mesh.vertices = new Il2CppStructArray<Vector3>(verticesData);
        mesh.normals = new Il2CppStructArray<Vector3>(normalsData);
        mesh.uv = new Il2CppStructArray<Vector2>(uvData);
        mesh.triangles = new Il2CppStructArray<int>(trianglesData);
        // The 64-unit box is far larger than the one-unit quad, so culling tests against this box
        // and not against the quad's own extent.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(64f, 64f, 64f));
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.UploadMeshData(true);

        return mesh;
    }

    private static Mesh BuildUnitCubeMesh()
    {
        // The cube uses four vertices per face instead of eight shared corners, so each face keeps
        // its own normal and its full 0..1 UV square.
        Vector3[] verts = new Vector3[24];
        Vector3[] norms = new Vector3[24];
        Vector2[] uvs = new Vector2[24];
        int[] tris = new int[36];

        void AddFace(int f, Vector3 n, Vector3 right, Vector3 up)
        {
            int vi = f * 4;
            Vector3 center = n * 0.5f;
            // Corners are laid out bottom-left, top-left, top-right, bottom-right, and the face is
            // split into triangles (0,1,2) and (0,2,3).
            verts[vi] = center - right * 0.5f - up * 0.5f;
            verts[vi + 1] = center - right * 0.5f + up * 0.5f;
            verts[vi + 2] = center + right * 0.5f + up * 0.5f;
            verts[vi + 3] = center + right * 0.5f - up * 0.5f;
            for (int k = 0; k < 4; k++) norms[vi + k] = n;
            uvs[vi] = new Vector2(0f, 0f);
            uvs[vi + 1] = new Vector2(0f, 1f);
            uvs[vi + 2] = new Vector2(1f, 1f);
            uvs[vi + 3] = new Vector2(1f, 0f);

            int ti = f * 6;
            tris[ti] = vi;
            tris[ti + 1] = vi + 1;
            tris[ti + 2] = vi + 2;
            tris[ti + 3] = vi;
            tris[ti + 4] = vi + 2;
            tris[ti + 5] = vi + 3;
        }

        // For every face, right × up equals -n. For example, on the -Z face right × up is +Z. This
        // makes the corner order clockwise when seen from outside the cube, which is the
        // front-facing winding Unity uses.
        AddFace(0, Vector3.back, Vector3.right, Vector3.up);    // -Z
        AddFace(1, Vector3.forward, Vector3.left, Vector3.up);  // +Z
        AddFace(2, Vector3.up, Vector3.right, Vector3.forward); // +Y
        AddFace(3, Vector3.down, Vector3.right, Vector3.back);  // -Y
        AddFace(4, Vector3.right, Vector3.forward, Vector3.up); // +X
        AddFace(5, Vector3.left, Vector3.back, Vector3.up);     // -X

        Mesh mesh = new Mesh();
        mesh.name = "QuestLumen_UnitCube";
        mesh.vertices = new Il2CppStructArray<Vector3>(verts);
        mesh.normals = new Il2CppStructArray<Vector3>(norms);
        mesh.uv = new Il2CppStructArray<Vector2>(uvs);
        mesh.triangles = new Il2CppStructArray<int>(tris);
        // The 1.2 box slightly exceeds the cube's one-unit extent.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 1.2f, 1.2f));
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.UploadMeshData(true);

        return mesh;
    }
}
