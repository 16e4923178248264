// The start: does the host's part (the loader and the game) and no more, then prints what the
// plug-in did.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

NetworkServer.active = true;
Chainloader.Start(typeof(QualityOfRoR2.QualityPlugin).Assembly);
ContentManager.Load();
Host.Step(3);
BaseUnityPlugin plugin = Chainloader.PluginInfos["belnelin.qualityofror2"].Instance;
System.Console.WriteLine(plugin.Info.Metadata.Name + " " + plugin.Info.Metadata.Version + " started with " + plugin.Config.Count() + " settings in "
    + string.Join(", ", plugin.Config.Select(pair => pair.Key.Section).Distinct()) + ".");
foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks.Where(p => p.itemDefs.Any(item => item.name.StartsWith("QoR"))))
    System.Console.WriteLine("Items added by " + pack.identifier + ": " + string.Join(", ", pack.itemDefs.Select(item => item.name + " (" + item.tier + ")")));
System.Console.WriteLine("> belnelin help");
RoR2.Console.Run("belnelin help");
