/*
 * Adds three player abilities from a hook on the player's update, each reading the keyboard and
 * the first gamepad directly. A fresh press of right shoulder or Q fires a sonar pulse, left stick
 * or left Control starts a timed speed mode, and holding left shoulder or E grows a light glow.
 * All ability state lives in instance fields of the module, not on the player entity. The sonar
 * adds an expanding ring entity plus one highlight entity per eligible scene entity. Each
 * highlight watches the ring and lights up once the ring's radius reaches the target's centre.
 */
using System;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace TeldaLin
{
    public class TeldaLinModule : EverestModule
    {
        public static TeldaLinModule Instance;

        /// <summary>
        /// Seconds until the sonar can fire again; it is set to 1 on each pulse and counted down on
        /// every player update.
        /// </summary>
        private float senseCooldown = 0f;

        /// <summary>
        /// Seconds of holding needed for full glow power. It also scales the fade, which runs at
        /// twice the growth rate, so a full glow fades in 2.5 seconds.
        /// </summary>
        private readonly float glowDuration = 5f;
        private float glowTimer = 0f;
        private float cooldownTimer = 0f;
        /// <summary>
        /// Glow power from 0 to 1, mapped linearly onto a light radius between baseRadius and
        /// maxRadius. The fade starts from whatever value the glow reached.
        /// </summary>
        private float currentGlowPower = 0f;
        /// <summary>
        /// The glow cycles idle, growing (isGlowing), fading (isReleasing), then cooldown
        /// (isCooldown). Each transition clears one flag as it sets the next, so at most one is
        /// true.
        /// </summary>
        private bool isReleasing = false;
        private bool isCooldown = false;
        private bool isGlowing = false;
        private readonly float glowCooldown = 5f;

        /// <summary>
        /// Radius at rest and during cooldown; full power gives 72, and power 0.5 gives Lerp(24,
        /// 72, 0.5) = 48.
        /// </summary>
        private readonly float baseRadius = 24f;
        private readonly float maxRadius = 72f;

        /// <summary>
        /// While active, the mode emits particles on a timer. When it ends, Speed is set back to
        /// the value captured at activation.
        /// </summary>
        private bool isSuperSpeed = false;
        private float superSpeedTimer = 0f;
        /// <summary>
        /// The speed input as seen last frame, so holding it starts the mode at most once per
        /// press.
        /// </summary>
        private bool wasL3Pressed = false;
        private Vector2 originalSpeed;
        /// <summary>
        /// Yellow spark type, created in Initialize and shared by both speed-mode emits.
        /// </summary>
        static ParticleType P_SpeedEffect;


        public override void Load()
        {
            On.Celeste.Player.Update += Player_Update;
        }

        public override void Initialize()
        {
            P_SpeedEffect = new ParticleType
            {
                Color = Color.Yellow, // cor da faísca
                Size = 0.8f,
                SizeRange = 0.3f,
                SpeedMin = 20f,
                SpeedMax = 40f,
                LifeMin = 0.4f,
                LifeMax = 0.8f,
                DirectionRange = Calc.ToRad(360),
                FadeMode = ParticleType.FadeModes.Late    // ou None, Linear, etc.
            };
        }

        public override void Unload()
        {
            On.Celeste.Player.Update -= Player_Update;
        }

        /// <summary>
        /// Last frame's input, saved at the end of the update; only the sonar compares against it
        /// to detect a new press.
        /// </summary>
        private KeyboardState previousKeyboard;
        private GamePadState previousPad;

        public TeldaLinModule()
        {
            Instance = this;
        }

        private void Player_Update(On.Celeste.Player.orig_Update orig, Player self)
        {
            orig(self);

            // === PROTEÇÃO: player nulo ou fora de cena ===
            if (self == null || self.Scene == null)
                return;

            float dt = Engine.DeltaTime;

            KeyboardState keyboard = Keyboard.GetState();
            GamePadState pad = GamePad.GetState(PlayerIndex.One);

            // True only on the frame the button or key goes down, because the previous state must
            // be up, so holding fires once.
            bool senseInput =
           (pad.IsButtonDown(Buttons.RightShoulder) && !previousPad.IsButtonDown(Buttons.RightShoulder)) ||
           (keyboard.IsKeyDown(Keys.Q) && !previousKeyboard.IsKeyDown(Keys.Q));

            // Read as held, not edge-detected: the glow checks it every frame to know whether it
            // is still held. The speed trigger gets its own edge check through wasL3Pressed.
            bool releaseInput = pad.IsButtonDown(Buttons.LeftShoulder) || keyboard.IsKeyDown(Keys.E);
            bool speedTrigger = pad.IsButtonDown(Buttons.LeftStick) || keyboard.IsKeyDown(Keys.LeftControl);


            // Cooldown de sonar
            if (senseCooldown > 0f)
                senseCooldown -= dt;

            // The countdown runs before this check and can overshoot below zero, hence <= 0. A
            // press about one second after the last pulse fires again.
            if (senseInput && senseCooldown <= 0f)
            {
                Logger.Log("Solmedor", "SONAR BASILDI");
                Mechanics.EmitSensePulse(self.Center, self.Scene);
                senseCooldown = 1.0f;

                Audio.Play("event:/game/general/assist_screenbottom", self.Center);
            }

            // Starts only on the rising edge and only when no speed mode is running, so pressing
            // during the 24 seconds does not restart the timer.
            if (speedTrigger && !wasL3Pressed && !isSuperSpeed)
            {
                isSuperSpeed = true;
                superSpeedTimer = 24f;

                originalSpeed = self.Speed;

                Audio.Play("event:/game/general/diamond_touch");

                var level = self.SceneAs<Level>();
                if (level != null)
                {
                    level.Particles.Emit(
                        P_SpeedEffect,
                        10, // quantidade de partículas
                        self.Position,
                        Vector2.One * 2f
                    );
                }
            }
            // Stored every frame after the start check, so the next frame compares against this
            // frame's input.
            wasL3Pressed = speedTrigger;

            if (isSuperSpeed)
            {
                superSpeedTimer -= dt;

                var level = self.SceneAs<Level>();
                if (level != null)
                {
                    // Emits roughly every 0.1 seconds, on the frame the remainder drops below dt.
                    // At 60 fps dt is about 0.0167, so a timer of 23.905 has remainder 0.005 and
                    // emits, while 23.95 has 0.05 and does not.
                    if (superSpeedTimer > 0 && superSpeedTimer % 0.1f < dt)
                    {
                        level.Particles.Emit(
                            P_SpeedEffect,
                            5,
                            self.Position,
                            Vector2.One * 2f
                        );
                    }
                }

                if (superSpeedTimer <= 0f)
                {
                    isSuperSpeed = false;
                    self.Speed = originalSpeed;
                }
            }

            // === LUZ ===
            if (self.Light != null)
{
    // Início do glow
    if (releaseInput && !isCooldown && !isGlowing && !isReleasing)
    {
        // This check runs before the phase chain, so the glow starts growing in the same frame the
        // input is first seen.
        isGlowing = true;
        glowTimer = 0f;
        currentGlowPower = 0f;
    }

    // GLOW (crescendo)
    if (isGlowing)
    {
        glowTimer += dt;
        // Power climbs linearly with hold time: after 2 seconds it is 0.4, giving radius Lerp(24,
        // 72, 0.4) = 43.2.
        currentGlowPower = glowTimer / glowDuration;
        currentGlowPower = Math.Min(currentGlowPower, 1f);

        float radius = MathHelper.Lerp(baseRadius, maxRadius, currentGlowPower);
        self.Light.StartRadius = radius;
        self.Light.EndRadius = radius;
        self.Light.Alpha = 1f;

        // Letting go, or reaching the full 5 seconds, moves the glow to fading; holding past full
        // time does not keep it at maximum.
        if (glowTimer >= glowDuration || !releaseInput)
        {
            isGlowing = false;
            isReleasing = true;
        }
    }

    // LIBERAÇÃO (apagando)
    else if (isReleasing)
    {
        // Falls by 0.4 per second, so from full power the fade takes 2.5 seconds, and from 0.4 it
        // takes 1 second.
        currentGlowPower -= dt * 2f / glowDuration;
        currentGlowPower = Math.Max(currentGlowPower, 0f);

        float radius = MathHelper.Lerp(baseRadius, maxRadius, currentGlowPower);
        self.Light.StartRadius = radius;
        self.Light.EndRadius = radius;
        self.Light.Alpha = 1f;

        // Cooldown begins only once power reaches zero, so the 5-second cooldown follows the fade
        // rather than overlapping it.
        if (currentGlowPower <= 0f)
        {
            isReleasing = false;
            isCooldown = true;
            cooldownTimer = glowCooldown;
        }
    }

    // COOLDOWN (tempo visível antes de poder usar de novo)
    else if (isCooldown)
    {
        cooldownTimer -= dt;
        cooldownTimer = Math.Max(cooldownTimer, 0f);

        // tamanho base fixo
        self.Light.StartRadius = baseRadius;
        self.Light.EndRadius = baseRadius;

        // brilho fraco enquanto estiver “resfriando”
        float pulse = (float)Math.Sin(Engine.Scene.TimeActive * 2f) * 0.1f + 0.9f;
        // Alpha swings between 0.8 and 1.0 with the scene's active time.
        self.Light.Alpha = pulse;

        // The start check runs before this chain, so if the input is still held, a new glow starts
        // on the next frame.
        if (cooldownTimer <= 0f)
        {
            isCooldown = false;
            self.Light.Alpha = 1f; // volta ao brilho normal
        }
    }

    // ESTADO DE REPOUSO
    else
    {
        // Idle rewrites radius and alpha every frame, undoing any other change to the light.
        self.Light.StartRadius = baseRadius;
        self.Light.EndRadius = baseRadius;
        self.Light.Alpha = 1f;
    }
}

            // === estados para debounce ===
            previousKeyboard = keyboard;
            previousPad = pad;
        }
    }

    /// <summary>
    /// Static helpers for the sonar; one call creates the ring and all its highlights.
    /// </summary>
    public static class Mechanics
    {
        /// <summary>
        /// Adds a ring at origin, then one highlight per scene entity that has a collider, is not
        /// the tracked player, and whose lowercased type name contains none of the four excluded
        /// words. A type named SummitCheckpoint is skipped because its name contains checkpoint.
        /// Nothing happens when scene is null.
        /// </summary>
        public static void EmitSensePulse(Vector2 origin, Scene scene)
        {
            if (scene == null) return;

            var pulse = new SensePulseEffect(origin);
            scene.Add(pulse);

            var player = scene.Tracker.GetEntity<Player>();
            List<Entity> targets = new List<Entity>();

            // Rings and highlights never set a collider, so a new pulse does not target those left
            // from earlier pulses.
            foreach (Entity entity in scene.Entities)
            {
                if (entity == null) continue;
                if (entity == player) continue;
                if (entity.Collider == null) continue;

                string name = entity.GetType().Name.ToLowerInvariant();

                // opcional: exclui coisas que nunca tem o que ver com "eco"
                if (name.Contains("particle") ||
                    name.Contains("trigger") ||
                    name.Contains("checkpoint") ||
                    name.Contains("deadbody"))
                    continue;

                targets.Add(entity);
            }

            Logger.Log("Solmedor", $"SONAR TARGET SAYISI: {targets.Count}");

            foreach (Entity target in targets)
            {
                scene.Add(new EchoHighlight(target, pulse));
            }
        }


        /// <summary>
        /// A ring that grows at 260 units per second and removes itself once past 220, after about
        /// 0.85 seconds. Highlights read its CurrentRadius and its Scene.
        /// </summary>
        public class SensePulseEffect : Entity
        {
            public float CurrentRadius { get; private set; } = 0f;
            private readonly float maxRadius = 220f;
            private readonly float speed = 260f;

            public SensePulseEffect(Vector2 position) : base(position)
            {
                Depth = -1000000; // desenha acima de tudo
                Tag |= Tags.Global; // importante: persiste além de cleanup de entidades normais
            }


            public override void Update()
            {
                base.Update();

                CurrentRadius += speed * Engine.DeltaTime;

                if (CurrentRadius > maxRadius)
                {
                    RemoveSelf();
                }
            }

            public override void Render()
            {
                // Fades linearly with radius: at 110 of 220 the ring draws at half opacity.
                float opacity = 1f - (CurrentRadius / maxRadius);
                Color color = Color.Cyan * opacity;

                // The circle is drawn as 72 straight segments from angle 0; the last point at 2π
                // meets the first, closing the ring.
                int segments = 72; // mais segmentos → suavidade
                float angleStep = (float)Math.PI * 2f / segments;

                Vector2 prev = Position + new Vector2(
                    (float)Math.Cos(0), (float)Math.Sin(0)
                ) * CurrentRadius;

                for (int i = 1; i <= segments; i++)
                {
                    float angle = angleStep * i;
                    Vector2 next = Position + new Vector2(
                        (float)Math.Cos(angle),
                        (float)Math.Sin(angle)
                    ) * CurrentRadius;

                    Draw.Line(prev, next, color, 3f); // linha mais grossa
                    prev = next;
                }
            }
        }

        /// <summary>
        /// A red overlay on one target's collider bounds. It waits for a given ring to reach the
        /// target's centre, then fades out over 1.2 seconds.
        /// </summary>
        public class EchoHighlight : Entity
        {
            private Entity target;
            private SensePulseEffect pulseRef;
            private bool activated = false;
            /// <summary>
            /// Seconds left once activated. Render divides by the same 1.2 to get alpha, so both
            /// values must change together.
            /// </summary>
            private float duration = 1.2f;
            private Color baseColor = Color.Red;

            public EchoHighlight(Entity target, SensePulseEffect pulse)
            {
                this.target = target;
                this.pulseRef = pulse;

                Tag |= Tags.Global;
                Depth = -2000000; // ainda mais acima que o pulso
            }


            public override void Update()
            {
                base.Update();

                // Drops itself as soon as the target has no collider.
                if (target == null || pulseRef == null || target.Collider == null)
                {
                    RemoveSelf();
                    return;
                }

                if (!activated)
                {
                    // Measured to the ring's fixed centre, so a target whose centre is 130 units
                    // away activates when the radius passes 130, about half a second after the
                    // pulse.
                    float dist = Vector2.Distance(target.Center, pulseRef.Position);
                    // Targets that the ring has not reached by the time it is removed never light
                    // up, so their highlights go with it.
                    if (dist <= pulseRef.CurrentRadius)
                    {
                        activated = true;
                    }
                    else if (pulseRef.Scene == null)
                    {
                        RemoveSelf();
                    }
                }

                // Also runs on the activation frame, so the countdown starts at once.
                if (activated)
                {
                    duration -= Engine.DeltaTime;
                    if (duration <= 0)
                        RemoveSelf();
                }
            }


            public override void Render()
            {
                if (!activated || target?.Collider == null) return;

                Rectangle bounds = target.Collider.Bounds;
                // Alpha falls from 1 to 0 as duration runs out; 0.6 seconds left gives
                // half-strength red, with the fill at a quarter of that.
                float alpha = duration / 1.2f;
                Color fade = baseColor * alpha;

                // brilho leve de preenchimento
                Draw.Rect(bounds, fade * 0.25f);

                // contorno externo simulado
                Draw.HollowRect(
                    bounds.X - 1,
                    bounds.Y - 1,
                    bounds.Width + 2,
                    bounds.Height + 2,
                    fade
                );

                // contorno interno
                Draw.HollowRect(bounds, fade);
            }
        }
    }
}
