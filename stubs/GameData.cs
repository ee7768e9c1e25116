// Stand-in for the game's proto database (LDB with ModelProto, PrefabDesc, ItemProto, RecipeProto)
// and its planet grid (BlueprintUtils), which no registry serves: a small table of its own.
using System;
using System.Collections.Generic;
using System.Linq;

public class PrefabDesc
{
    public bool isBelt, isInserter;
    public int beltSpeed, inserterGrade;
    /// <summary>10000 is speed 1×.</summary>
    public int assemblerSpeed;
}

public class ModelProto
{
    public int ID;
    public PrefabDesc prefabDesc;
}

public class ItemProto
{
    public int ID;
    public string name;
    public int ModelIndex;
}

public class RecipeProto
{
    public int ID;
    public string Name;
    /// <summary>Ticks, 60 a second.</summary>
    public int TimeSpend;
    /// <summary>id/amount pairs.</summary>
    public int[] Items, Results;
}

public class ProtoTable<T> where T : class
{
    private readonly Dictionary<int, T> _byId;
    public ProtoTable(IEnumerable<(int id, T proto)> protos) { _byId = protos.ToDictionary(p => p.id, p => p.proto); }
    /// <summary>The proto with that id, or null.</summary>
    public T Select(int id) => _byId.GetValueOrDefault(id);
}

public static class LDB
{
    private static ItemProto Item(int id, string name, int model = 0) => new ItemProto { ID = id, name = name, ModelIndex = model };
    private static ModelProto Model(int id, PrefabDesc desc) => new ModelProto { ID = id, prefabDesc = desc };

    public static readonly ProtoTable<ItemProto> items = new ProtoTable<ItemProto>(new[]
    {
        Item(1001, "铁矿"), Item(1101, "铁块"), Item(1201, "齿轮"),
        Item(2001, "传送带 I", 1), Item(2002, "传送带 II", 2), Item(2003, "传送带 III", 3),
        Item(2011, "分拣器 I", 11), Item(2012, "分拣器 II", 12), Item(2013, "分拣器 III", 13),
        Item(2303, "组装机 I", 21), Item(2304, "组装机 II", 22), Item(2305, "组装机 III", 23),
    }.Select(p => (p.ID, p)));

    public static readonly ProtoTable<ModelProto> models = new ProtoTable<ModelProto>(new[]
    {
        Model(1, new PrefabDesc { isBelt = true, beltSpeed = 1 }), Model(2, new PrefabDesc { isBelt = true, beltSpeed = 2 }),
        Model(3, new PrefabDesc { isBelt = true, beltSpeed = 5 }),
        Model(11, new PrefabDesc { isInserter = true, inserterGrade = 0 }), Model(12, new PrefabDesc { isInserter = true, inserterGrade = 1 }),
        Model(13, new PrefabDesc { isInserter = true, inserterGrade = 2 }),
        Model(21, new PrefabDesc { assemblerSpeed = 7500 }), Model(22, new PrefabDesc { assemblerSpeed = 10000 }),
        Model(23, new PrefabDesc { assemblerSpeed = 15000 }),
    }.Select(p => (p.ID, p)));

    public static readonly ProtoTable<RecipeProto> recipes = new ProtoTable<RecipeProto>(new[]
    {
        new RecipeProto { ID = 1, Name = "铁块", TimeSpend = 60, Items = new[] { 1001, 1 }, Results = new[] { 1101, 1 } },
        new RecipeProto { ID = 2, Name = "齿轮", TimeSpend = 60, Items = new[] { 1101, 1 }, Results = new[] { 1201, 1 } },
    }.Select(p => (p.ID, p)));
}

public static class BlueprintUtils
{
    /// <summary>Radians of latitude per grid cell on a planet of segment × 5 cells round.</summary>
    public static float GetLatitudeRadPerGrid(int segment) => (float)(2 * Math.PI / (segment * 5));

    /// <summary>The arc of one grid cell along its parallel, in radians of the radius; it widens towards the poles.</summary>
    public static float GetLongitudeRadPerGrid(float latitudeRad, int segment)
        => GetLatitudeRadPerGrid(segment) * (1f + 0.125f * Math.Abs(latitudeRad) / ((float)Math.PI / 2));
}
