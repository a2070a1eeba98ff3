/*
 * Checks the asset loaders on small inline OBJ text and on the embedded mod files. It covers how
 * ObjLoader splits, triangulates and mirrors geometry, and how EmbeddedAssets resolves resource
 * paths and rejects data in the wrong format.
 */
using TankMod.Runtime;
using UnityEngine;
using Xunit;

namespace TankMod.Tests;

public class AssetTests
{
    [Fact]
    public void ObjGroupsStaySeparateUnlessMerged()
    {
        // Four shared vertices feed one triangle under 'o A' and one under 'g B', so both
        // directives start a new part; merged, the single part is keyed '*' and holds all six
        // indices.
        const string obj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\no A\nf 1 2 3\ng B\nf 1 3 4\n";

        Assert.Equal(new[] { "A", "B" }, ObjLoader.Load(obj).Keys);
        var merged = Assert.Single(ObjLoader.Load(obj, true));
        Assert.Equal(("*", 6), (merged.Key, merged.Value.triangles.Length));
    }

    [Fact]
    public void ObjQuadsAreFannedMirroredAndIndexedFromEitherEnd()
    {
        // Negative indices count back from the last vertex, so -4 to -1 name vertices 1 to 4 of
        // this quad.
        var quad = ObjLoader.Load("v 1 2 3\nv 2 2 3\nv 2 3 3\nv 1 3 3\nvn 1 0 0\nf -4//1 -3//1 -2//1 -1//1\n")["mesh"];

        // The quad fans from its first corner into (0,1,2) and (0,2,3), each with its winding
        // reversed.
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, quad.triangles);
        // X is negated on load, so the file's (1,2,3) becomes (-1,2,3) and normal (1,0,0) becomes
        // (-1,0,0).
        Assert.Equal(new Vector3(-1f, 2f, 3f), quad.vertices[0]);
        Assert.All(quad.normals, n => Assert.Equal(new Vector3(-1f, 0f, 0f), n));
        Assert.Empty(quad.uv);

        // Without normals they are worked out from the faces rather than left pointing up.
        var bare = ObjLoader.Load("v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0.5 0.25\nf 1/1 2/1 3/1\n")["mesh"];
        // The triangle lies in the z = 0 plane, so a face normal has |z| = 1 whichever way
        // mirroring turns it.
        Assert.All(bare.normals, n => Assert.Equal(1f, Math.Abs(n.z)));
        Assert.Equal(0.25f, bare.uv[0].y);
    }

    [Fact]
    public void EmbeddedAssetsMatchBySuffixAndRefuseWhatTheyCannotRead()
    {
        // Lookup ignores case, treats backslashes as slashes, and matches on the end of the
        // resource path.
        Assert.Equal(EmbeddedAssets.ReadText("Mods/TankMod/TankRenders/tank/tank.obj"), EmbeddedAssets.ReadText("TANKRENDERS\\Tank\\TANK.OBJ"));

        var missing = Assert.Throws<FileNotFoundException>(() => EmbeddedAssets.ReadBytes("tank/turret.obj"));
        // The not-found message lists the resources that do exist, here including the icon beside
        // the OBJ.
        Assert.Contains("Mods/TankMod/TankRenders/tank/icon.png", missing.Message);
        Assert.Throws<InvalidDataException>(() => EmbeddedAssets.LoadWavPcm16("tank/tank.obj"));
        Assert.Throws<InvalidDataException>(() => EmbeddedAssets.LoadTexture("tank/tank.obj"));
    }
}
