/*
 * Checks two things about how the mod loads. First, it reads the config file lines captured at
 * load into sections of key-value pairs and checks selected defaults. Second, it finds every
 * Harmony patch class in the mod's assembly, resolves each one's target method, and requires that
 * the mod's GUID owns a patch on each.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoaderAddingModWritesEveryDefaultAndAppliesEveryPatch()
    {
        Assert.NotNull(TestWorld.Local);
        var sections = new Dictionary<string, Dictionary<string, string>>();
        Dictionary<string, string> current = null;
        foreach (string line in TestWorld.ConfigAtLoad)
        {
            // A bracketed line starts a new section, and the key-value lines after it belong to
            // that section.
            if (line.StartsWith("["))
                sections[line.Trim('[', ']')] = current = new Dictionary<string, string>();
            else if (line.Contains(" = ") && !line.StartsWith("#"))
                current[line.Split(" = ")[0]] = line.Split(" = ")[1];
        }
        Assert.Equal("9600", sections["Config"]["TotalPlayerAreaLimit"]);
        Assert.Equal("32", sections["Config"]["WardMaxRadius"]);
        Assert.Equal("3600", sections["Config"]["PowerUpTime"]);
        Assert.Equal("true", sections["Charging"]["PersistChargeOnToggle"]);
        Assert.Equal("250", sections["Boss Altars"]["CytenixExclusionRadius"]);
        Assert.Equal("true", sections["Chimes"]["HaldorSalesEnabled"]);
        Assert.Equal("3000", sections["Chimes"]["HaldorPrice"]);
        Assert.Equal("500", sections["Chimes"]["HaldorWeatherPrice"]);
        Assert.Equal("false", sections["Debug"]["LogGuiLayout"]);

        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        var targets = new List<MethodBase>();
        foreach (System.Type type in typeof(GalveNor.Mod).Assembly.GetTypes())
        {
            List<HarmonyMethod> onClass = HarmonyMethodExtensions.GetFromType(type);
            if (onClass.Count == 0)
                continue;
            HarmonyMethod classInfo = HarmonyMethod.Merge(onClass);
            var methods = type.GetMethods(all).Select(HarmonyMethodExtensions.GetFromMethod).Where(m => m.Count > 0).ToList();
            // When any annotated method names a target, each annotated method gives its own
            // target, with the class-level attributes merged in; otherwise the class gives a
            // single target.
            foreach (HarmonyMethod info in methods.Count > 0 && methods.Any(m => HarmonyMethod.Merge(m).methodName != null)
                ? methods.Select(m => classInfo.Merge(HarmonyMethod.Merge(m)))
                : new[] { classInfo })
            {
                // Without a declaring type, the target comes from the class's static TargetMethod.
                if (info.declaringType == null)
                    targets.Add((MethodBase)type.GetMethod("TargetMethod", all)?.Invoke(null, null));
                else
                    targets.Add(AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes));
            }
        }
        Assert.True(targets.Count >= 40, "patch classes found: " + targets.Count);
        foreach (MethodBase target in targets)
        {
            Assert.NotNull(target);
            // A target with no patch info yields no owners, so the assertion fails on that target.
            Assert.Contains(GalveNor.Mod.ModGuid, Harmony.GetPatchInfo(target)?.Owners.ToArray() ?? new string[0]);
        }
    }
}
