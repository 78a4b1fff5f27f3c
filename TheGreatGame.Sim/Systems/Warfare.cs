/*
 * Runs raids between settlements. Raid first checks eligibility, which needs the cooldown to have
 * passed and either a first-strike right or a grudge. It then equips and musters both sides and
 * fights a randomized battle that lasts up to 30 rounds. Fallen fighters are either killed or
 * wounded. The attacker plunders only if it wins. Whatever the outcome, the raid is recorded as a
 * grudge entry in world.Wars, cooldown days are stamped, the defenders' satisfaction falls, and
 * the report is logged. HasGrudge reads the same Wars entries that RecordGrudge writes. So a raid
 * gives its victim the right to strike back for 120 days.
 */
using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Core;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems
{
    /// <summary>
    /// Набеги между поселениями: сбор войска, бой, потери, добыча и память об обиде.
    /// </summary>
    public static class Warfare
    {
        /// <summary>Сколько дней поселение ждёт после своего набега, прежде чем напасть снова.</summary>
        public const int RaidCooldownDays = 30;
        /// <summary>Сколько дней помнят набег: пострадавший вправе ответить.</summary>
        public const int GrudgeDays = 120;
        /// <summary>Доля казны и запасов, которую уносят победители.</summary>
        public const float LootShare = 0.2f;
        /// <summary>Сколько добра уносит один уцелевший ратник.</summary>
        public const float CarryPerSoldier = 20f;
        /// <summary>
        /// Extra defense that Muster adds to every defender.
        /// </summary>
        public const float HomeGuard = 2f;
        /// <summary>На сколько дней раненый выбывает из работы.</summary>
        public const int WoundDays = 20;

        /// <summary>Сколько силы удара даёт оружие.</summary>
        public const float WeaponAttack = 3f;
        /// <summary>Сколько обороны и здоровья даёт доспех.</summary>
        public const float ArmorDefense = 3f;

        /// <summary>Шанс, что сражённый погибает, а не ранен.</summary>
        public const float DeathChance = 0.4f;

        /// <summary>Предел раундов сражения: дальше стороны расходятся.</summary>
        const int MaxRounds = 30;

        /// <summary>Доля павших своих, после которой боец бежит.</summary>
        public static float Courage(Temperament temperament)
        {
            // Temperaments not listed here fall back to 0.45, the same value as Steady. A lower
            // value makes a fighter flee earlier. Example: Cowardly flees once more than 20% of
            // its side is down or has fled.
            switch (temperament)
            {
                case Temperament.Cowardly: return 0.2f;
                case Temperament.Steady:   return 0.45f;
                case Temperament.Reckless: return 0.55f;
                case Temperament.Brave:    return 0.6f;
                case Temperament.Stubborn: return 0.7f;
                default:                   return 0.45f;
            }
        }

        /// <summary>
        /// Needs three things: two different settlements, at least 30 days since the attacker's
        /// last raid, and either Epochs allowing a first strike or a grudge held against the
        /// defender.
        /// </summary>
        public static bool CanAttack(World world, Settlement attacker, Settlement defender)
            => attacker != defender
               && world.Day - attacker.LastRaidMade >= RaidCooldownDays
               && (Epochs.CanAttackFirst(attacker, defender) || HasGrudge(world, attacker, defender));

        /// <summary>
        /// Помнит ли <paramref name="attacker"/> недавний набег от <paramref name="defender"/>.
        /// </summary>
        public static bool HasGrudge(World world, Settlement attacker, Settlement defender)
        {
            // Looks only for wars in which the defender attacked the would-be attacker. The window
            // counts from the last battle and includes day 120.
            foreach (var war in world.Wars)
            {
                if (war.Victim == attacker && war.Aggressor == defender
                    && world.Day - war.LastBattleDay <= GrudgeDays)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Набег одного поселения на другое.
        /// </summary>
        /// <returns>разбор сечи, либо <c>null</c>, если напасть нельзя или некому</returns>
        public static BattleReport Raid(World world, Settlement attacker, Settlement defender)
        {
            // Checks eligibility before anything is equipped or changed.
            if (!CanAttack(world, attacker, defender)) return null;

            Military.Equip(attacker);
            Military.Equip(defender);
            var assault   = Military.Army(attacker);
            // Returns null when the attacker fields no army. By this point both sides have already
            // been through Military.Equip.
            if (assault.Count == 0) return null;

            var report = Fight(world, attacker, defender, assault, Military.Army(defender));
            // Plunder runs only after a win. The grudge, cooldown and morale effects below apply
            // whether the raid succeeds or fails.
            if (report.AttackerWon) Plunder(world, attacker, defender, report);

            // Done after the fight, so the battle day becomes the new start of the defender's
            // grudge window.
            RecordGrudge(world, attacker, defender);
            attacker.LastRaidMade = world.Day;
            defender.LastRaided   = world.Day;
            // Safety is reset to zero whether the defenders win or lose.
            defender.Safety       = 0f;

            attacker.Counters.RaidsMade++;
            defender.Counters.RaidsSuffered++;

            // A won raid costs every defending household 0.15 satisfaction and a repelled raid
            // costs 0.05, with a floor of zero.
            foreach (var family in defender.Households)
                family.Satisfaction = Math.Max(0f, family.Satisfaction - (report.AttackerWon ? 0.15f : 0.05f));

            world.Battles.Add(report);

            string verdict  = report.AttackerWon ? $"победа нападавших, унесено {report.LootCoins:0} монет" : "нападавшие отбиты";
            string headline = $"{attacker.Name} напал на {defender.Name}: {verdict}; погибло {report.AttackerKilled + report.DefenderKilled}";

            world.Log(attacker, EventKind.War, headline);
            world.Log(defender, EventKind.War, headline);
            return report;
        }

        /// <summary>
        /// Keeps at most one entry for each aggressor–victim pair. An existing entry only has its
        /// battle day refreshed. A raid in the opposite direction makes a separate entry.
        /// </summary>
        static void RecordGrudge(World world, Settlement attacker, Settlement defender)
        {
            foreach (var war in world.Wars)
            {
                if (war.Aggressor == attacker && war.Victim == defender)
                {
                    war.LastBattleDay = world.Day;
                    return;
                }
            }
            world.Wars.Add(new War(attacker, defender, world.Day));
        }

        /// <summary>
        /// Each round shuffles the turn order so no one always acts first. Every fighter who is
        /// still active picks a random enemy who is also active. The hit chance is attack / (attack
        /// + target defense). Example: 4 against 4 gives 50%. Damage is (1 + Strength/3) × a random
        /// factor in [0.5, 1.5). Example: Strength 3 gives between 1 and 3. After each round, rout
        /// checks run for both sides.
        /// </summary>
        static BattleReport Fight(World world, Settlement attacker, Settlement defender,
                                  List<Person> attackers, List<Person> defenders)
        {
            var fighters = new List<Fighter>();
            foreach (var who in attackers) fighters.Add(Muster(who, true));
            foreach (var who in defenders) fighters.Add(Muster(who, false));

            var rng   = world.Rng;
            // A separate copy, so shuffling changes the turn order without touching the fighters
            // list that later counts and the aftermath read.
            var order = new List<Fighter>(fighters);
            var foes  = new List<Fighter>();

            for (int round = 0; round < MaxRounds && SideStands(fighters, true) && SideStands(fighters, false); round++)
            {
                rng.Shuffle(order);

                foreach (var me in order)
                {
                    if (!me.Active) continue;

                    foes.Clear();
                    foreach (var other in fighters)
                        if (other.Active && other.Attacking != me.Attacking) foes.Add(other);
                    // Stops this round's turns as soon as the opposing side has no one left who
                    // can fight.
                    if (foes.Count == 0) break;

                    var target = foes[rng.NextInt(foes.Count)];
                    if (rng.NextFloat() < me.Attack / (me.Attack + target.Defense))
                    {
                        target.Hp -= (1f + me.Person.Traits.Strength / 3f) * (0.5f + rng.NextFloat());
                        if (target.Hp <= 0f) target.Down = true;
                    }
                }

                // Runs after all turns in the round. Each side measures only its own losses, so
                // the order of these two calls makes no difference.
                Rout(fighters, true);
                Rout(fighters, false);
            }

            // The attacker wins only if it still has active fighters and the defenders have none.
            // A stalemate after 30 rounds counts as a defence. With no defenders at all, the loop
            // never runs and the attacker wins.
            var battle = new BattleReport { Day = world.Day, Attacker = attacker, Defender = defender,
                                            AttackerCount = attackers.Count, DefenderCount = defenders.Count,
                                            AttackerWon = SideStands(fighters, true) && !SideStands(fighters, false) };

            Settlement winner = battle.AttackerWon ? attacker : defender;

            foreach (var who in fighters)
            {
                Settlement side = who.Attacking ? attacker : defender;

                if (who.Down)
                {
                    if (rng.Chance(DeathChance))
                    {
                        // The fallen fighter is handed to Retinue.TurnIn together with the
                        // winner's stock, before being removed from its settlement.
                        Retinue.TurnIn(winner.Stock, who.Person);
                        Kill(side, who.Person);
                        if (who.Attacking)
                            battle.AttackerKilled++;
                        else
                            battle.DefenderKilled++;
                    }
                    else
                    {
                        Wound(side, who.Person);
                        if (who.Attacking)
                            battle.AttackerWounded++;
                        else
                            battle.DefenderWounded++;
                    }
                }
                else
                {
                    if (who.Fled)
                    {
                        if (who.Attacking)
                            battle.AttackerFled++;
                        else
                            battle.DefenderFled++;
                    }
                    // Everyone who did not fall gains 0.3 skill, capped at 10, whether they held
                    // or fled.
                    who.Person.Skill = Math.Min(10f, who.Person.Skill + 0.3f);
                }
            }
            return battle;
        }

        /// <summary>
        /// Example: a defender with Strength 2, Agility 2, Health 2, Skill 0, a weapon and armor.
        /// Attack is 1 + 0.8 + 0.6 + 3 = 5.4. Defense is 1 + 0.8 + 0.6 + 2 + 3 = 7.4. HP is 4 + 2 +
        /// 3 = 9. Without a weapon, attack drops by 1 instead of gaining 3.
        /// </summary>
        static Fighter Muster(Person person, bool attacking)
        {
            var traits = person.Traits;

            float attack  = 1f + traits.Strength  * 0.4f + traits.Agility * 0.3f + person.Skill * 0.8f;
            float defense = 1f + traits.Agility  * 0.4f + traits.Health * 0.3f + person.Skill * 0.6f;
            if (traits.Temperament == Temperament.Reckless) { attack += 2f; defense -= 1f; }
            if (traits.Temperament == Temperament.Stubborn) defense += 1f;

            if (!attacking) defense += HomeGuard;

            attack  += person.Armed ? WeaponAttack : -1f;
            float hp = 4f + traits.Health;
            if (person.Armored) { defense += ArmorDefense; hp += ArmorDefense; }

            // Attack and defense have a floor of 0.5, which keeps the hit-chance fraction away
            // from zero and division by zero. HP has no floor.
            return new Fighter
            {
                Person = person, Attacking = attacking,
                Attack = Math.Max(0.5f, attack), Defense = Math.Max(0.5f, defense),
                Hp = hp, Courage = Courage(traits.Temperament)
            };
        }

        static bool SideStands(List<Fighter> fighters, bool attacking)
        {
            foreach (var who in fighters)
                if (who.Attacking == attacking && who.Active) return true;
            return false;
        }

        /// <summary>Когда доля выбывших своих превышает храбрость бойца, он бежит.</summary>
        static void Rout(List<Fighter> fighters, bool attacking)
        {
            // Fighters who fled count as fallen along with those who are down. As a result, one
            // round of flight can push more of the side past their courage in the next round.
            int total = 0, fallen = 0;
            foreach (var who in fighters)
                if (who.Attacking == attacking)
                {
                    total++;
                    if (!who.Active) fallen++;
                }

            // A side with no fighters is skipped.
            if (total == 0) return;

            // Example: 3 of 10 out gives 0.3, so everyone with courage below 0.3 flees; among the
            // named temperaments that is only Cowardly at 0.2.
            float broken = (float)fallen / total;
            foreach (var who in fighters)
                if (who.Attacking == attacking && who.Active && broken > who.Courage) who.Fled = true;
        }

        /// <summary>
        /// Победители забирают долю казны и уносят запасы, сколько смогут нести уцелевшие.
        /// </summary>
        static void Plunder(World world, Settlement attacker, Settlement defender, BattleReport report)
        {
            // Takes 20% of the defender's treasury, and takes nothing while it is negative.
            // Example: 1000 coins gives 200 loot.
            float coins = Math.Max(0f, defender.Treasury) * LootShare;
            defender.Treasury -= coins;
            attacker.Treasury += coins;
            report.LootCoins = coins;

            // Fighters who fled still count as carriers. Only those killed or wounded are
            // subtracted.
            int carriers   = report.AttackerCount - report.AttackerKilled - report.AttackerWounded;
            float capacity = Math.Max(0, carriers) * CarryPerSoldier;
            // Goes through the goods in resource order. From each it takes the smaller of 20% of
            // the stock and the capacity left, so resources early in the order are taken first.
            // Example: 3 carriers have 60 capacity. From 200 grain they take 40, then from 150
            // fish they take 20, and nothing more is taken.
            foreach (var resource in ResourceInfo.All)
            {
                if (capacity <= 0f) break;
                float taken = defender.Stock.Take(resource, Math.Min(capacity, defender.Stock[resource] * LootShare));
                attacker.Stock.Add(resource, taken);
                capacity -= taken;
                report.LootGoods += taken;
            }

            // Only coins are added to these counters. Goods appear only in report.LootGoods.
            attacker.Counters.LootTaken += coins;
            defender.Counters.LootLost  += coins;
        }

        /// <summary>
        /// Takes the person off work and out of the levy, then marks them out for 20 days.
        /// </summary>
        static void Wound(Settlement settlement, Person who)
        {
            LaborMarket.Quit(who);
            if (who.Duty == Duty.Levy) Military.Release(settlement, who);
            who.WoundedDays = WoundDays;
        }

        /// <summary>
        /// Removes the dead person from their household and costs it 0.3 satisfaction. If the
        /// household is then empty, its savings go to the treasury and it moves out through
        /// Migration.MoveOut.
        /// </summary>
        static void Kill(Settlement settlement, Person who)
        {
            LaborMarket.Quit(who);
            if (who.Duty == Duty.Levy) Military.Release(settlement, who);
            who.Dead = true;

            var household = who.Household;
            household.Members.Remove(who);
            settlement.Counters.Killed++;
            household.Satisfaction = Math.Max(0f, household.Satisfaction - 0.3f);

            if (household.Members.Count > 0) return;

            settlement.Treasury += household.Savings;
            household.Savings    = 0f;
            Migration.MoveOut(household);
            settlement.Counters.Left--;
        }

        sealed class Fighter
        {
            public Person Person;
            public bool Attacking;
            public float Attack;
            public float Defense;
            public float Hp;
            public float Courage;
            public bool Down;
            public bool Fled;

            /// <summary>
            /// Both a fighter who is down and one who has fled stop acting, stop being targeted and
            /// count as fallen in Rout.
            /// </summary>
            public bool Active => !Down && !Fled;
        }
    }
}
