/*
 * Draws a short-lived ring that expands and fades to mark where an ancient power pulsed. Create
 * builds a single template object and stores it in Prefab. Show does nothing until Create has run.
 * Show spawns copies through EffectManager with transmission on, carrying the radius in the scale
 * and the shard flag in genericBool. Each copy reads that data in Start, redraws its ring every
 * frame in Update, and destroys itself after 0.45 seconds.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
namespace QualityOfRoR2.Expansion {
  internal sealed class AncientPulseVisual : MonoBehaviour {
    internal static GameObject Prefab;
    LineRenderer line;
    float age, radius;
    Color color;
    internal static GameObject Create(Transform parent){
      var g=new GameObject("QoRAncientPulse");
      g.transform.SetParent(parent,false);
      // applyScale is off, so the radius is drawn through the ring's point positions instead of by
      // scaling the transform.
      var effect=g.AddComponent<EffectComponent>();effect.applyScale=false;
      var vfx=g.AddComponent<VFXAttributes>();vfx.DoNotPool=true;
      g.AddComponent<AncientPulseVisual>();
      var r=g.AddComponent<LineRenderer>();r.useWorldSpace=false;r.loop=true;r.positionCount=48;r.widthMultiplier=.09f;
      try {
        var material=Graphic.defaultGraphicMaterial;
        // The material is copied so the ring gets its own instance. If no default material exists,
        // the line is hidden while the effect object still works.
        if(material) r.sharedMaterial=new Material(material);
        else r.enabled=false;
      } catch(Exception ex) {
        r.enabled=false;
        Debug.LogWarning("[QualityOfRoR2] Ancient pulse material unavailable; only its visual is disabled: "+ex.GetType().Name);
      }
      Prefab=g;return g;
    }
    internal static void Show(Vector3 position,float radius,bool shard){
      if(Prefab) EffectManager.SpawnEffect(Prefab,new EffectData{origin=position,scale=radius,genericBool=shard},true);
    }
    /// <summary>
    /// Missing effect data falls back to a 5 m radius, and the radius never drops below 0.1. Shard
    /// pulses are cyan; scepter pulses are gold.
    /// </summary>
    void Start(){line=GetComponent<LineRenderer>();var d=GetComponent<EffectComponent>().effectData;radius=d==null?5f:Mathf.Max(.1f,d.scale);color=d!=null&&d.genericBool?new Color(.3f,.85f,1f):new Color(1f,.78f,.28f);}
    /// <summary>
    /// The radius grows from 30% to 100% while alpha falls from 1 to 0. At 0.225 s the ring is at
    /// 65% of its radius and half transparent. The 48 points sit on a local circle 0.1 above the
    /// origin.
    /// </summary>
    void Update(){if(!line)return;age+=Time.deltaTime;if(age>=.45f){Destroy(gameObject);return;}float current=radius*Mathf.Lerp(.3f,1f,age/.45f);color.a=1f-age/.45f;line.startColor=line.endColor=color;for(int i=0;i<48;i++){float a=i*Mathf.PI*2/48f;line.SetPosition(i,new Vector3(Mathf.Cos(a)*current,.1f,Mathf.Sin(a)*current));}}
  }
}
