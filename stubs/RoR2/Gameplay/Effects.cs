// Stand-in for the game: effects (EffectManager spawns an effect prefab with its EffectData; EffectComponent, VFXAttributes) and Util.
using UnityEngine;

namespace RoR2
{
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1;
        public bool genericBool;
    }

    public class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public EffectData effectData;
    }

    // Effects are never pooled in the stand-in, so the flag is only kept.
    public class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) => SpawnEffect(EffectCatalog.GetEffectDef(effectIndex)?.prefab, effectData, transmit);
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var effect = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.SetActive(true);
            var component = effect.GetComponent<EffectComponent>();
            if (!component) return;
            component.effectData = effectData;
            if (component.applyScale) effect.transform.localScale = Vector3.one * effectData.scale;
        }
    }

    public static class Util
    {
        // The stand-in has no sound engine; nothing plays.
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;
    }
}
