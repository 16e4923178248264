// Stand-in: the generated On.RoR2.Projectile.ProjectileManager hooks.
namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo);
        /// <summary>
        /// Unlike MonoMod's On hooks, subscribing patches no game method here; handlers run only
        /// when FireProjectile_FireProjectileInfoChain wraps a call.
        /// </summary>
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo;
        internal static orig_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfoChain(orig_FireProjectile_FireProjectileInfo body) => global::RoR2.HookChain.Wrap(FireProjectile_FireProjectileInfo, body);
    }
}
