/*
 * Resolves spell casting and turn flow during combat, and draws the combat cards. CastSpell pays
 * the cost, then hands each spell kind to a helper: hit, heal, buff, stun, weaken, summon or
 * disarm. Summoned allies are extra entries in the party array, so PruneSummons and DismissSummons
 * must rebuild turn order and sweep their bodies through summonBodies. AfterHeroTurn and
 * SummonTurn hold busy through a pause, then call Victory or NextActor. Victory either starts the
 * next army wave or returns to exploring; Flee and Respawn clear combat state by other routes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// The ice chill spell is matched by identity first, so it sounds as "ice" whatever its
        /// school; any school other than sun or druid falls back to "fire".
        /// </summary>
        private static string AttackSfx(SpellDef sp)
        {
            if (sp == Spells.IceChill) return "ice";
            if (sp.school == Skill.SunMagic) return "sun";
            if (sp.school == Skill.DruidMagic) return "druid";
            return "fire";
        }

        /// <summary>
        /// An item cast rolls with a fixed attack value of 5 instead of the hero's spell AV.
        /// Defence includes dvMod, so a WeakenAll cast makes later hits likelier. A Random.value
        /// above the chance misses: with a chance of 0.7, a roll of 0.75 misses and 0.4 hits.
        /// </summary>
        private void SpellHit(Hero h, SpellDef sp, int p, Monster f)
        {
            if (Random.value > Rules.HitChance(castingItem != null ? 5 : h.SpellAv(sp.school), f.type.dv + f.dvMod))
            {
                Say(h.name + "'s " + sp.name + " misses " + f.type.name + ".");
                Sfx.Play("whoosh", 0.7f, 0.7f);
                Float("miss", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f);
                return;
            }
            int d = RollSpell(sp, p);
            // Damage comes from RollSpell with the invested power p. Alive is read after the
            // subtraction, so the message reports a kill made by this same hit.
            f.hp -= d;
            Say(h.name + "'s " + sp.name + " hits " + f.type.name + " for " + d + (f.Alive ? "." : " - it dies!"));
            Vfx.Spawn(AttackVfx(sp), FoePos(f), cam, 0.9f);
            FoeHurt(f, d);
        }

        /// <summary>Number floats and healing flares from the healed hero's card.</summary>
        private void HealFx(Hero a, int n)
        {
            // The hero's slot in party places both the flare and the floating number over that
            // hero's card.
            int i = System.Array.IndexOf(party, a);
            Vfx.Spawn("Prefabs/Interactive/Healing/HealOnce", HeroFxPos(i), cam, 0.7f);
            Float("+" + n, CardCentre(i) + new Vector2(0, -40), new Color(0.5f, 1f, 0.55f), false, 1.3f);
        }

        /// <summary>
        /// Used by every buff branch of CastSpell and by the caster of a summon.
        /// </summary>
        private void BuffFx(Hero a)
        {
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", HeroFxPos(System.Array.IndexOf(party, a)), cam, 0.7f);
        }

        /// <summary>
        /// Matches by substring on the lowercased type name, so "Skeleton Archer" and "Boneyard
        /// Rat" both count. Only undead-only area spells use this test.
        /// </summary>
        private static bool IsUndead(Monster f)
        {
            string n = f.type.name.ToLowerInvariant();
            string[] words = { "wraith", "skeleton", "zombie", "ghost", "undead", "ghoul", "mummy", "vampire", "lich", "spectre", "shade", "revenant", "bone" };
            for (int i = 0; i < words.Length; i++) if (n.Contains(words[i])) return true;
            return false;
        }

        /// <summary>
        /// Bonuses add onto the existing buff, so repeated casts stack. A stat outside these five
        /// cases changes nothing.
        /// </summary>
        private static void ApplyStat(Hero a, SpellDef sp)
        {
            switch (sp.stat)
            {
                case Stat.Av: a.buffAv += sp.bonus; break;
                case Stat.Dv: a.buffDv += sp.bonus; break;
                case Stat.Ac: a.buffAc += sp.bonus; break;
                case Stat.Str: a.buffStr += sp.bonus; break;
                case Stat.Dex: a.buffDex += sp.bonus; break;
            }
        }

        /// <summary>
        /// A bonus of 2 on Stat.Str reads "+2 Strength"; on Stat.Av it reads "+2 AV", from the enum
        /// name in upper case.
        /// </summary>
        private static string StatWords(SpellDef sp)
        {
            return "+" + sp.bonus + " " + (sp.stat == Stat.Str ? "Strength" : sp.stat == Stat.Dex ? "Dexterity" : sp.stat.ToString().ToUpperInvariant());
        }

        /// <summary>
        /// The chance starts at 90%, loses 1.2 points per point of the foe type's base hp and gains
        /// 1 point per caster intelligence above 10, clamped to 30–92%. Example: hp 30 and intel 14
        /// give 0.9 - 0.36 + 0.04 = 0.58.
        /// </summary>
        private void SpellStun(Hero h, SpellDef sp, Monster f)
        {
            float chance = Mathf.Clamp(0.9f - f.type.hp * 0.012f + (h.intel - 10) * 0.01f, 0.3f, 0.92f);
            if (Random.value > chance) { Say(f.type.name + " shrugs off " + sp.name + "."); Float("resists", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false, 1.3f); return; }
            // Max keeps a longer hold already in place: a one-turn hold on a foe with 3 skips left
            // leaves it at 3.
            f.skip = Mathf.Max(f.skip, sp.turns);
            Say(f.type.name + " is held by " + sp.name + " (" + sp.turns + (sp.turns == 1 ? " turn)." : " turns)."));
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(f), cam, 0.7f);
        }

        /// <summary>
        /// The spell name must match exactly, or the noun is "ally". The result becomes allyName,
        /// which names the summon's body model and the fallback ally's messages.
        /// </summary>
        private static string SummonName(string spell)
        {
            switch (spell)
            {
                case "Air Summon": return "air elemental";
                case "Earth Summon": return "earth elemental";
                case "Water Summon": return "water elemental";
                case "Fire Summon": return "fire elemental";
                case "Summon Salamander": return "salamander";
                case "Beast Call": return "wild beast";
                case "Wood Spirit": return "wood spirit";
                case "Invoke Spirit": return "friendly spirit";
                default: return "ally";
            }
        }

        /// <summary>A conjured ally is a member of the party
        /// that lives until it falls. Re-casting a living summon only renews it.</summary>
        private bool ConjureAlly(Hero caster, SpellDef sp)
        {
            // Dead summons are removed first, so the search for a living one and the MaxParty
            // check see only current members.
            PruneSummons();
            Hero living = null;
            // If several living summons exist, the last in party order is renewed. Renewal resets
            // life to 4 and health to full and returns true, so CastSpell skips its fallback.
            foreach (Hero h in party) if (h.summoned && h.Alive) living = h;
            if (living != null)
            {
                living.life = 4; living.health = living.maxHealth;
                Say(caster.name + " casts " + sp.name + ": the " + living.name + " is renewed.");
                return true;
            }
            // Returning false on a full party makes CastSpell use the temporary ally that strikes
            // through AllyStrike instead.
            if (party.Length >= MaxParty) return false;
            // allyName is set by CastSpell just before this call. Capitalising its first letter
            // turns "wild beast" into "Wild beast", the exact name SummonTurn checks for its
            // damage bonus.
            string show = char.ToUpper(allyName[0]) + allyName.Substring(1);
            Color col = sp.school == Skill.DruidMagic ? new Color(0.4f, 0.9f, 0.4f) : sp.school == Skill.SunMagic ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.5f, 0.2f);
            Hero s = Hero.Make(show, col, 12, 10, 4, 4);
            s.summoned = true; s.companion = true; s.life = 4;
            // Health scales with the caster's skill in the spell's school: skill 3 gives 45 + 42 =
            // 87 health and the same stun pool. A summon has no power.
            int hp = 45 + 14 * caster.SkillLv(sp.school);
            s.health = s.maxHealth = hp; s.stun = s.maxStun = hp; s.power = s.maxPower = 0;
            // party is an array, so adding a member means copying it into a new one. The summon
            // takes the last slot, which HeroFxPos(party.Length - 1) relies on below.
            var grown = new Hero[party.Length + 1];
            System.Array.Copy(party, grown, party.Length);
            grown[party.Length] = s;
            party = grown;
            // The body is keyed by its Hero, so SweepSummonBodies can check it against party
            // membership later. It stands at targetPos on the ground plane.
            summonBodies[s] = SummonBody.Create(allyName, cam,
                new Vector3(targetPos.x, 0f, targetPos.z), stageLeft ? 1.05f : 0.5f);
            Say(caster.name + " casts " + sp.name + ": a " + allyName + " joins the party and fights until it falls!");
            Vfx.Spawn(allyFx, HeroFxPos(party.Length - 1), cam, 1f);
            Sfx.Play("buff", 0.8f, 1f);
            return true;
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because a Dictionary cannot change
        /// while it is being enumerated. An entry goes when its hero has left the party or its body
        /// compares equal to null, as a destroyed Unity object does.
        /// </summary>
        private void SweepSummonBodies()
        {
            var gone = new List<Hero>();
            foreach (KeyValuePair<Hero, SummonBody> kv in summonBodies)
                if (!System.Array.Exists(party, p => p == kv.Key) || kv.Value == null) gone.Add(kv.Key);
            foreach (Hero h in gone)
            {
                // Only a body that still exists is destroyed; the entry is removed either way.
                if (summonBodies[h] != null) Destroy(summonBodies[h].gameObject);
                summonBodies.Remove(h);
            }
        }

        /// <summary>
        /// Party indices shift when members are removed, so turn order is first saved as Hero
        /// references and then rebuilt as new indices. Example: party [A,B,S dead,C], order
        /// [3,2,0,1], actor 2 (A) gives party [A,B,C], order [2,0,1] and actor 1.
        /// </summary>
        private void PruneSummons()
        {
            if (!System.Array.Exists(party, p => p.summoned && !p.Alive)) return;
            Hero acting = actor >= 0 && actor < order.Length ? party[order[actor]] : null;
            var keptOrder = new List<Hero>();
            foreach (int idx in order) keptOrder.Add(party[idx]);
            party = System.Array.FindAll(party, p => !p.summoned || p.Alive);
            SweepSummonBodies();
            var newOrder = new List<int>(); int newActor = -1;
            foreach (Hero h in keptOrder)
            {
                int newIndex = System.Array.IndexOf(party, h);
                if (newIndex < 0) continue;
                if (h == acting) newActor = newOrder.Count;
                newOrder.Add(newIndex);
            }
            order = newOrder.ToArray();
            // If the acting hero was the removed summon, actor keeps its position capped to the
            // shorter order, so the next entry takes its place.
            actor = newActor >= 0 ? newActor : Mathf.Min(actor, order.Length - 1);
        }

        /// <summary>
        /// Every summoned member leaves, alive or not. Unlike PruneSummons, this does not rebuild
        /// order.
        /// </summary>
        private void DismissSummons()
        {
            if (!System.Array.Exists(party, p => p.summoned)) return;
            party = System.Array.FindAll(party, p => !p.summoned);
            SweepSummonBodies();
        }

        /// <summary>
        /// busy stays set through both pauses. The summon strikes only if it is conscious and a
        /// living foe exists, and the turn then goes to Victory or NextActor.
        /// </summary>
        private IEnumerator SummonTurn(Hero a)
        {
            busy = true;
            yield return new WaitForSeconds(0.4f);
            var living = foes.FindAll(f => f.Alive);
            if (living.Count > 0 && a.Conscious)
            {
                Monster f = living[Random.Range(0, living.Count)];
                SummonBody sb;
                if (summonBodies.TryGetValue(a, out sb) && sb != null) sb.Strike(FoePos(f));
                // Random.Range with ints excludes its upper bound, hence the +1. allyMax is left
                // over from the last Summon cast: 14 gives 4–14, and a wild beast's 10 becomes
                // 10*3/2+2 = 17.
                int d = Random.Range(Mathf.Max(3, allyMax / 3), allyMax + 1);
                if (a.name == "Wild beast") d = d * 3 / 2 + 2;
                f.hp -= d;
                Say("The " + a.name.ToLower() + " strikes " + f.type.name + " for " + d + (f.Alive ? "." : " - it dies!"));
                Vfx.Spawn(allyFx, FoePos(f), cam, 0.9f);
                FoeHurt(f, d);
            }
            yield return new WaitForSeconds(0.6f);
            busy = false;
            // State is checked again after the pause; the turn moves on only while still in
            // combat.
            if (state != State.Combat) yield break;
            if (!foes.Exists(x => x.Alive)) { Victory(); yield break; }
            NextActor();
        }

        /// <summary>
        /// The fallback ally for a full party. Each call spends one of allyTurns and does nothing
        /// at zero. Its damage floor is 2, against 3 for a party summon.
        /// </summary>
        private void AllyStrike()
        {
            var living = foes.FindAll(f => f.Alive);
            if (allyTurns <= 0 || living.Count == 0) return;
            Monster f = living[Random.Range(0, living.Count)];
            int dmg = Random.Range(Mathf.Max(2, allyMax / 3), allyMax + 1);
            f.hp -= dmg;
            allyTurns--;
            Say("The " + allyName + " strikes " + f.type.name + " for " + dmg + (f.Alive ? "." : " - it dies!") + (allyTurns == 0 ? " It fades away." : ""));
            Vfx.Spawn(allyFx, FoePos(f), cam, 0.9f);
            FoeHurt(f, dmg);
        }

        /// <summary>Spell casting: elemental summons, healing, buffs, disarm and stasis.</summary>
        private void CastSpell(Hero h, SpellDef sp, int p, Monster foe, Hero ally)
        {
            // spellItemCharged limits the item to one charge until PickSpell or EndHeroTurn resets
            // the flag. A hero's own cast pays the invested power for variable spells, otherwise
            // the fixed cost.
            if (castingItem != null)
            {
                if (!spellItemCharged) { SpendItemCharge(); spellItemCharged = true; }
            }
            else h.power -= sp.variable ? p : sp.power;
            bool offensive = sp.kind == SpellKind.FoeOne || sp.kind == SpellKind.FoeAll;
            bool healing = sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll;
            // One sound per cast, chosen before the branch runs.
            Sfx.Play(offensive ? AttackSfx(sp) : healing ? "heal" : "buff", 0.9f, 1f);
            switch (sp.kind)
            {
                case SpellKind.FoeOne:
                    SpellHit(h, sp, p, foe);
                    break;

                case SpellKind.FoeAll:
                    // Each foe gets its own hit roll. Undead-only spells skip foes that fail
                    // IsUndead; if none qualify, the power is still spent and a message says so.
                    int hits = 0;
                    foreach (Monster f in foes)
                    {
                        if (!f.Alive) continue;
                        if (sp.undeadOnly && !IsUndead(f)) continue;
                        SpellHit(h, sp, p, f);
                        hits++;
                    }
                    if (hits == 0) Say(h.name + "'s " + sp.name + " finds nothing here to harm.");
                    break;

                case SpellKind.HealOne:
                    int heal = RollSpell(sp, p);
                    ally.Heal(heal);
                    HealFx(ally, heal);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ": +" + heal + " health.");
                    break;

                case SpellKind.HealAll:
                    foreach (Hero m in party)
                    {
                        if (!m.Alive) continue;
                        // Each living member gets a separate heal roll.
                        int healAll = RollSpell(sp, p);
                        m.Heal(healAll);
                        HealFx(m, healAll);
                    }
                    Say(h.name + " casts " + sp.name + "; the party is mended.");
                    break;

                case SpellKind.AvOne:
                    ally.buffAv += sp.bonus;
                    BuffFx(ally);
                    // A positive hi makes this AV buff also heal, rolled the same way as a heal
                    // spell.
                    if (sp.hi > 0) { int fortify = RollSpell(sp, p); ally.Heal(fortify); HealFx(ally, fortify); }
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;

                case SpellKind.DvOne:
                    ally.buffDv += sp.bonus;
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;

                case SpellKind.AcOne:
                    ally.buffAc += sp.bonus;
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ".");
                    break;

                case SpellKind.AvAll:
                    foreach (Hero m in party)
                        if (m.Alive) { m.buffAv += sp.bonus; BuffFx(m); }
                    Say(h.name + " casts " + sp.name + " over the party.");
                    break;

                case SpellKind.StatOne:
                    ApplyStat(ally, sp);
                    BuffFx(ally);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ": " + StatWords(sp) + ".");
                    break;

                case SpellKind.StatAll:
                    foreach (Hero m in party)
                        if (m.Alive) { ApplyStat(m, sp); BuffFx(m); }
                    Say(h.name + " casts " + sp.name + ": " + StatWords(sp) + " for the party.");
                    break;

                case SpellKind.StunOne:
                    SpellStun(h, sp, foe);
                    break;

                case SpellKind.StunAll:
                    foreach (Monster f in foes)
                        if (f.Alive) SpellStun(h, sp, f);
                    break;

                case SpellKind.WeakenAll:
                    foreach (Monster f in foes)
                        if (f.Alive)
                        {
                            // Both attack and defence modifiers fall, and repeated casts stack.
                            // dvMod feeds into SpellHit and HitPercent.
                            f.avMod -= sp.bonus; f.dvMod -= sp.bonus;
                            Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen", FoePos(f), cam, 0.7f);
                        }
                    Say(h.name + " casts " + sp.name + ": the foes are weakened.");
                    break;

                case SpellKind.Summon:
                    // allyName and allyFx must be set before ConjureAlly reads them. allyMax = 8 +
                    // 3 × skill, so skill 2 gives 14; SummonTurn and AllyStrike both use it.
                    allyName = SummonName(sp.name);
                    allyMax = 8 + 3 * h.SkillLv(sp.school);
                    allyFx = sp.school == Skill.DruidMagic ? "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen"
                        : sp.school == Skill.SunMagic ? "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange"
                        : "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
                    if (!ConjureAlly(h, sp))
                    {
                        // Reached only when the party is full: the ally then acts through
                        // AllyStrike for four strikes.
                        allyTurns = 4;
                        Say(h.name + " casts " + sp.name + ": a " + allyName + " joins the fight.");
                    }
                    BuffFx(h);
                    break;

                case SpellKind.DisarmOne:
                    // Case-insensitive substring match on the type name; such foes stay armed, but
                    // the turn is still used.
                    if (foe.type.name.IndexOf("serpent", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        foe.type.name.IndexOf("dog", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        foe.type.name.IndexOf("vermin", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Say(foe.type.name + " fights with teeth and claws; there is nothing to disarm.");
                        break;
                    }
                    foe.disarmed = true;
                    Say(h.name + " disarms " + foe.type.name + "; it fights with bare hands now.");
                    Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(foe), cam, 0.7f);
                    break;
            }
        }

        /// <summary>
        /// Clearing castingItem marks this as the hero's own cast. A variable cost is the invest
        /// setting clamped to 1..MaxInvest. Foe spells open target choice, ally spells wait for a
        /// card click that calls ResolveAlly, and the rest cast at once and end the turn.
        /// </summary>
        private void PickSpell(SpellDef sp)
        {
            Hero h = Acting;
            castingItem = null;
            spellItemCharged = false;
            int p = sp.variable ? Mathf.Clamp(invest, 1, h.MaxInvest(sp)) : sp.power;
            spell = sp; spellPower = p; spellMenu = false;
            if (sp.NeedsFoe)
            {
                BeginAction(Pending.SpellFoe, foes.FindAll(f => f.Alive).Count);
                return;
            }
            if (sp.NeedsAlly) { pending = Pending.SpellAlly; return; }
            CastSpell(h, sp, p, null, null);
            EndHeroTurn();
        }

        /// <summary>
        /// Every per-turn selection is reset so the next actor starts with closed menus;
        /// AfterHeroTurn then takes over.
        /// </summary>
        private void EndHeroTurn()
        {
            pending = Pending.None;
            spell = null;
            spellMenu = false;
            itemMenu = false;
            combatItem = null;
            castingItem = null;
            spellItemCharged = false;
            StartCoroutine(AfterHeroTurn());
        }

        /// <summary>
        /// Victory is decided before the pause, and a winning action gets the longer 1-second wait.
        /// </summary>
        private IEnumerator AfterHeroTurn()
        {
            busy = true;
            bool won = !foes.Exists(f => f.Alive);
            yield return new WaitForSeconds(won ? 1f : 0.6f);
            busy = false;
            if (state != State.Combat) yield break;
            if (won) Victory();
            else NextActor();
        }

        /// <summary>
        /// Experience is the sum of foe xp, split by integer division among living heroes that are
        /// not summoned. Each foe gives 0..xp/3+1 gold. Example: foes worth 30 and 20 xp with 3
        /// heroes give 16 each, and gold of 0–11 plus 0–7.
        /// </summary>
        private void Victory()
        {
            int xp = 0, gp = 0;
            foreach (Monster f in foes) { xp += f.type.xp; gp += Random.Range(0, f.type.xp / 3 + 2); }
            int alive = 0;
            foreach (Hero h in party) if (h.Alive && !h.summoned) alive++;
            // EndCombat runs for every member, dead and summoned ones included.
            foreach (Hero h in party) h.EndCombat();
            gold += gp;
            Say("Victory! " + xp / Mathf.Max(1, alive) + " experience each" + (gp > 0 ? ", " + gp + " gold" : "") + ".");
            if (gp > 0) { Sfx.Play("coin", 0.7f, 1f); Vfx.Spawn("Prefabs/Interactive/Money/Coins/GoldCoinBlast", cam.transform.position + cam.transform.forward * 2.5f + Vector3.down * 0.6f, cam, 0.6f); }
            for (int k = 0; k < party.Length; k++)
            {
                Hero h = party[k];
                if (!h.Alive || h.summoned) continue;
                if (h.GainXp(xp / Mathf.Max(1, alive)))
                {
                    Say(h.name + " reaches level " + h.level + "! (+2 points: press C)");
                    Sfx.Play("levelup", 0.8f, 1f);
                    Vfx.Spawn("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow", HeroFxPos(k) + Vector3.down * 0.2f, cam, 0.5f);
                }
            }
            // A 6% chance of a bonus item on each victory, army waves included.
            if (Random.value < 0.06f) GiveItem(Items.Dragonstone());
            // While waves remain, summons stay and there is no autosave. The first queued rank
            // becomes forcedFoes for StartCombat, and the message counts the ranks still queued.
            if (armyWaves != null && armyWaves.Count > 0)
            {
                // The army: each rank storms out as the last one falls.
                foes.Clear();
                ClearActors();
                state = State.Explore;
                forcedFoes = armyWaves[0];
                armyWaves.RemoveAt(0);
                int more = armyWaves.Count;
                StartCombat();
                StartCoroutine(WaveWalkIn());
                Say(more == 0 ? "The army's captains charge: this is the last of them!"
                    : "Another rank of the army storms forward! (" + more + " more behind them)");
                return;
            }
            armyWaves = null;
            // Outside the arena, summons leave after the fight. In the arena they stay, except in
            // hall kind 5, where QueenPoofSummons runs before they are dismissed.
            if (!arenaOn) DismissSummons();
            else if (hallOn && hallKind == 5) { QueenPoofSummons(); DismissSummons(); }
            foes.Clear();
            ClearActors();
            state = State.Explore;
            // The callback is cleared before it runs, so a callback that sets a new afterVictory
            // keeps it.
            if (afterVictory != null) { System.Action after = afterVictory; afterVictory = null; after(); }
            Autosave();
            ScriptFightOver(true);
        }

        /// <summary>
        /// On the final battle map, in the arena and outside a hall, a first 60% roll sends the
        /// party through Respawn. Failing that, the ordinary 60% escape roll follows, as it does
        /// everywhere else.
        /// </summary>
        private void Flee()
        {
            if (UnityEngine.Random.value < 0.6f && arenaOn && !hallOn && map != null && map.id == FinalBattleMapId)
            {
                armyWaves = null;
                Say("You break away from the Throne of Ash, but the mountain"
                    + " will not let you go: the dark takes you back.");
                Sfx.Play("whoosh", 0.8f, 1f);
                DismissSummons();
                foreach (Hero h in party) h.EndCombat();
                foes.Clear(); ClearActors(); busy = false; LeaveArena();
                Respawn();
                state = State.Explore;
                return;
            }
            if (UnityEngine.Random.value < 0.6f)
            {
                armyWaves = null;
                Say("You slip away into the dark.");
                Sfx.Play("whoosh", 0.8f, 1f);
                DismissSummons();
                foreach (Hero h in party) h.EndCombat();
                foes.Clear();
                ClearActors();
                state = State.Explore;
                // A scripted fight ends even in flight.
                ScriptFightOver(false);
            }
            else
            {
                Say("You cannot escape!");
                // On failure, actor is set to the last entry of the order before NextActor is
                // called.
                actor = order.Length - 1;
                NextActor();
            }
        }

        // ---- Defeat ---------------------------------------------------
        /// <summary>The party's combined hardiness, 0.3-1.0, from the maximum
        /// health of the heroes that are not summoned.</summary>
        private float PartyTune()
        {
            // Example: heroes with 480 max health in total give 1.0; a total of 100 gives 0.21,
            // clamped up to 0.3.
            int hp = 0;
            foreach (Hero h in party) if (!h.summoned) hp += h.maxHealth;
            return Mathf.Clamp(hp / 480f, 0.3f, 1f);
        }

        /// <summary>
        /// Cinematic, time scale, pending encounter and script flags are reset before anything
        /// loads. At the respawn map the party reloads at the stored position and facing and keeps
        /// its gold. Anywhere else it loses half its gold, rounded down, and map 1 loads.
        /// </summary>
        private void Respawn()
        {
            arenaCine = false;
            Time.timeScale = 1f;
            encounterPending = false;
            scriptFinishing = false;
            DismissSummons();
            // A permadead hero stays fallen even at the heal point.
            foreach (Hero h in party) if (!Permadeath || !h.permaDead) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; h.EndCombat(); }
            if (map != null && map.id == respawnMapId)
            {
                // The stored position and facing are copied to locals before AbortScript and
                // LoadMap run; the facing is applied after loading.
                int rx = respawnX, ry = respawnY, rd = respawnDir;
                AbortScript(); foes.Clear(); ClearActors(); busy = false;
                LoadMap(mapIndex, rx, ry); dir = rd;
                // yaw is dir × 90, so dir 2 faces 180 degrees. targetYaw is set to the same value
                // so both agree on the new facing.
                targetYaw = yaw = dir * 90f; cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
                state = State.Explore;
                Say(map.id == 99 ? "You wake in the shadow of the rock, mended. The ridge is still waiting."
                    : "You wake at the mountain's foot, mended. The fight is still waiting.");
                return;
            }
            gold /= 2;
            AbortScript();
            foes.Clear();
            ClearActors(); busy = false;
            LoadMap(1, -1, -1);
            state = State.Explore;
            Say("Battered and robbed of hope, you crawl back to where it began.");
        }
        // ---- Combat GUI (PS2 cards) ----------------------------------
        /// <summary>Labelled stat bar with its own fill texture.</summary>
        private void Bar(Rect r, int v, int max, Texture2D fill, string label)
        { Meter(r, v, max, fill); GUI.Label(r, label, tiny); }

        /// <summary>
        /// The tiny style and the stun fill are created on first draw. Cards under 80 pixels tall
        /// show only health, level and stun; taller cards add stats, power and gear. While an ally
        /// is being chosen, each living hero's whole card becomes an invisible button.
        /// </summary>
        private void DrawCard(Hero h, Rect r, bool active)
        {
            if (tiny == null)
            {
                tiny = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(3, 0, 0, 0) };
                tiny.normal.textColor = Color.white;
            }
            if (stunFill == null) stunFill = ProceduralArt.Solid(new Color(0.85f, 0.7f, 0.2f));
            Box(r);
            // The active hero gets a 4-pixel stripe in its own colour along the card's left edge.
            if (active) { GUI.color = h.color; GUI.DrawTexture(new Rect(r.x, r.y, 4, r.height), white); GUI.color = Color.white; }
            GUI.color = h.Alive ? h.color : Color.gray;
            GUI.Label(new Rect(r.x + 12, r.y + 2, r.width - 16, 24), h.name +
                (h.summoned ? "  (summoned)" : !h.Alive && h.permaDead ? "  (fallen)" : !h.Alive ? "  (dead)" : !h.Conscious ? "  (out)" : ""), bold);
            GUI.color = Color.white;
            // Two layouts: the normal card and a compact one for low cards.
            const float G = 13f;
            if (r.height < 80)
            {
                Bar(new Rect(r.x + 12, r.y + 30, r.width - 24, G), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth + "   Lv " + h.level);
                Bar(new Rect(r.x + 12, r.y + 45, r.width - 24, 11), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
                // Red flash over the card of a hero just hit.
                int slot = System.Array.IndexOf(party, h);
                // slot is -1 when the hero isn't in the party. That index must not reach heroFlash.
                if (slot >= 0 && heroFlash[slot] > 0f)
                {
                    // A flash value of 0.45 gives 0.55 alpha, and the alpha fades linearly to 0 as
                    // heroFlash falls.
                    GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[slot] / 0.45f * 0.55f);
                    GUI.DrawTexture(r, white);
                    GUI.color = Color.white;
                }
                if (pending == Pending.SpellAlly || pending == Pending.ItemAlly)
                    if (h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
                return;
            }
            GUI.Label(new Rect(r.x + 12, r.y + 24, r.width - 16, 20),
                "AV " + h.WeaponAv + "  DV " + h.Dv + "  AC " + h.Ac + "  Lv " + h.level + (h.charPoints > 0 ? " +" + h.charPoints : ""), small);
            Bar(new Rect(r.x + 12, r.y + 48, r.width - 24, G), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth);
            Bar(new Rect(r.x + 12, r.y + 63, r.width - 24, 11), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
            Bar(new Rect(r.x + 12, r.y + 76, r.width - 24, 11), h.power, h.maxPower, mpFill, "Power " + h.power + "/" + h.maxPower);
            // A single worn piece is named, several are counted, and with none only the weapon
            // shows.
            GUI.Label(new Rect(r.x + 12, r.y + 89, r.width - 16, 18), h.Weapon.Title + (h.WornCount == 1 ? ", " + h.WornText : h.WornCount > 1 ? ", " + h.WornCount + " armour pieces" : ""), tiny);
            int heroSlot = System.Array.IndexOf(party, h);
            if (heroSlot >= 0 && heroFlash[heroSlot] > 0f)
            {
                GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[heroSlot] / 0.45f * 0.55f);
                GUI.DrawTexture(r, white);
                GUI.color = Color.white;
            }
            if (pending == Pending.SpellAlly || pending == Pending.ItemAlly)
                if (h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
        }

        /// <summary>
        /// Shows the chance for the action being chosen. A pending foe spell uses spell AV (5 for
        /// an item cast); anything else uses weapon AV, less 2 for a mighty attack. A chance of
        /// 0.734 shows 73, and an invalid actor shows 0.
        /// </summary>
        private int HitPercent(Monster f)
        {
            if (actor < 0 || actor >= order.Length) return 0;
            Hero h = Acting;
            int dv = f.type.dv + f.dvMod;
            float p = pending == Pending.SpellFoe && spell != null
                ? Rules.HitChance(castingItem != null ? 5 : h.SpellAv(spell.school), dv)
                : Rules.HitChance(h.WeaponAv - (pending == Pending.Mighty ? 2 : 0), dv);
            return Mathf.RoundToInt(p * 100);
        }

        /// <summary>
        /// Each order entry gets an 84-pixel slot from x 548, 4 pixels apart. Entries before actor
        /// are dimmed and the current one is yellow with black text. Names longer than 9 characters
        /// are cut to 9.
        /// </summary>
        private void DrawTurnOrder()
        {
            if (state != State.Combat || order.Length == 0 || actor < 0) return;
            float w = 84, left = 548;
            Box(new Rect(left - 6, 8, order.Length * (w + 4) + 8, 34));
            GUIStyle t = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            for (int k = 0; k < order.Length; k++)
            {
                Hero h = party[order[k]];
                bool cur = k == actor, done = k < actor;
                GUI.color = cur ? new Color(1f, 0.9f, 0.4f, 0.9f) : new Color(1, 1, 1, done ? 0.12f : 0.3f);
                GUI.DrawTexture(new Rect(left + k * (w + 4), 12, w, 26), white);
                GUI.color = done ? new Color(1, 1, 1, 0.45f) : cur ? Color.black : Color.white;
                string n = h.name.Length > 9 ? h.name.Substring(0, 9) : h.name;
                GUI.Label(new Rect(left + k * (w + 4), 12, w, 26), n, t);
            }
            GUI.color = Color.white;
        }
    }
}
