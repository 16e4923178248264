/*
 * Carries over a fraction of the stacks, rounded up: 5 stacks at 0.5 gives 3. The result is capped
 * by the item cap and the remaining room, and invalid input gives 0.
 */
using System;

namespace QualityOfRoR2.Expansion {
  internal static class AncientRules {
    internal static int Inherited(int stacks,float fraction,int itemCap,int remaining) {
      if(stacks<=0 || float.IsNaN(fraction) || fraction<=0f || itemCap<=0 || remaining<=0) return 0;
      double want=(double)Math.Ceiling(stacks*(decimal)Math.Min(1f,fraction));
      return (int)Math.Min(Math.Min(itemCap,remaining),want);
    }
  }
}
