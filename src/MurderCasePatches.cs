/*
 * Ties each murder's own case into the game's case-checking and solving, and keeps the main murder
 * case consistent around it. A prefix on each checking method asks MurderCases to enter that
 * murder's context, and the matching finalizer leaves it. The main case's answers and questions
 * are built with activeMurders swapped out, and the original list is put back afterwards. While
 * the city starts, "solved" changes to murders are queued and applied once startup has finished.
 * Solved murders are retired both before and after that step, and game messages are suppressed
 * while a case is being opened.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SoDCaseboardExpanded
{
    [HarmonyPatch]
    internal static class MurderCasePatches
    {
        /// <summary>
        /// True only between the StartGame prefix and its finalizer; HoldSolved uses it to decide
        /// whether a SOLVED change is queued.
        /// </summary>
        private static bool starting;

        /// <summary>
        /// Enters the murder context for c only when the option is on and MurderCases.For finds a
        /// murder for that case. The out value is true only if Enter succeeded, and each finalizer
        /// calls Leave only then, so Enter and Leave stay paired.
        /// </summary>
        private static bool On(Case c, out bool state)
        {
            state = false;
            if (!Plugin.OneCasePerMurder.Value) return false;
            var m = MurderCases.For(c);
            if (m == null) return false;
            state = MurderCases.Enter(m, c);
            return state;
        }

        /// <summary>
        /// Finalizers run even when the patched method throws, so a context entered in a prefix is
        /// always left.
        /// </summary>
        [HarmonyPrefix][HarmonyPatch(typeof(Case), "Resolve")]
        private static void ResolveIn(Case __instance, out bool __state) { On(__instance, out __state); }
        /// <summary>
        /// Leave runs after the solved check even if Solved throws, because that call is inside its
        /// own empty catch.
        /// </summary>
        [HarmonyFinalizer][HarmonyPatch(typeof(Case), "Resolve")]
        private static void ResolveOut(Case __instance, bool __state) { if (!__state) return; try { if (__instance.isSolved) MurderCases.Solved(__instance); } catch { } MurderCases.Leave(); }

        [HarmonyPrefix][HarmonyPatch(typeof(Case), "ValidationCheck")]
        private static void ValidIn(Case __instance, out bool __state) { On(__instance, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(Case), "ValidationCheck")]
        private static void ValidOut(bool __state) { if (__state) MurderCases.Leave(); }

        [HarmonyPrefix][HarmonyPatch(typeof(Case), "OnQuestionProgressChange")]
        private static void ProgIn(Case __instance, out bool __state) { On(__instance, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(Case), "OnQuestionProgressChange")]
        private static void ProgOut(bool __state) { if (__state) MurderCases.Leave(); }

        [HarmonyPrefix][HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateCorrect")]
        private static void CorrectIn(Case forCase, out bool __state) { On(forCase, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateCorrect")]
        private static void CorrectOut(bool __state) { if (__state) MurderCases.Leave(); }

        [HarmonyPrefix][HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateValid")]
        private static void ValidQIn(Case forCase, out bool __state) { On(forCase, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(Case.ResolveQuestion), "UpdateValid")]
        private static void ValidQOut(bool __state) { if (__state) MurderCases.Leave(); }

        // Which questions the Case Check window shows: they have to match
        // the case that is currently active on the board.
        [HarmonyPrefix][HarmonyPatch(typeof(CasePanelController), "DisplayCorrectMurderQuestions")]
        private static void ShowIn(CasePanelController __instance, out bool __state) { On(__instance.activeCase, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(CasePanelController), "DisplayCorrectMurderQuestions")]
        private static void ShowOut(bool __state) { if (__state) MurderCases.Leave(); }

        // Pressing "Check case" works on the active case.
        [HarmonyPrefix][HarmonyPatch(typeof(CasePanelController), "ValidateCase")]
        private static void CheckIn(CasePanelController __instance, out bool __state) { On(__instance.activeCase, out __state); }
        [HarmonyFinalizer][HarmonyPatch(typeof(CasePanelController), "ValidateCase")]
        private static void CheckOut(bool __state) { if (__state) MurderCases.Leave(); }

        // The main case's answers and questions are built without the
        // murders that have a case of their own.
        [HarmonyPrefix][HarmonyPatch(typeof(MurderController), "UpdateCorrectResolveAnswers")]
        private static void MainAnswersIn(MurderController __instance, out Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        { __state = MurderCases.HideOwn(__instance); }
        /// <summary>
        /// The finalizer writes back the list that HideOwn returned. If the original method throws,
        /// activeMurders is still restored. A null state means nothing is written back.
        /// </summary>
        [HarmonyFinalizer][HarmonyPatch(typeof(MurderController), "UpdateCorrectResolveAnswers")]
        private static void MainAnswersOut(MurderController __instance, Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        { if (__state != null) __instance.activeMurders = __state; }

        [HarmonyPrefix][HarmonyPatch(typeof(MurderController), "UpdateResolveQuestions")]
        private static void MainQuestionsIn(MurderController __instance, out Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        { __state = MurderCases.HideOwn(__instance); }
        [HarmonyFinalizer][HarmonyPatch(typeof(MurderController), "UpdateResolveQuestions")]
        private static void MainQuestionsOut(MurderController __instance, Il2CppSystem.Collections.Generic.List<MurderController.Murder> __state)
        { if (__state != null) __instance.activeMurders = __state; }

        // Game messages are held back while a case is being opened.
        [HarmonyPrefix][HarmonyPatch(typeof(InterfaceController), "NewGameMessage")]
        private static bool Quiet(string newMessage)
        {
            // Returning true lets the message through, and that happens only when no case is being
            // created and the quiet window has passed. Returning false suppresses it.
            if (!MurderCases.Creating && Time.unscaledTime >= MurderCases.QuietUntil) return true;
            string trace = "";
            try
            {
                // Skipping one frame leaves this prefix out of the trace. Frames are joined with "
                // < " onto one log line and cut to 400 characters.
                trace = new System.Diagnostics.StackTrace(1, false).ToString()
                    .Replace(Environment.NewLine, " < ");
                if (trace.Length > 400) trace = trace.Substring(0, 400);
            }
            catch { }
            Plugin.L.LogInfo($"[MURDERS] message held back while opening a case: {newMessage} | {trace}");
            return false;
        }

        // Saves can still list murders as active that were already solved.
        [HarmonyPrefix][HarmonyPatch(typeof(CityConstructor), "StartGame")]
        private static void BeforeStart()
        {
            // Set before Retire, so any SOLVED change made during Retire or StartGame is queued by
            // HoldSolved rather than applied.
            starting = true;
            try
            {
                int n = MurderCases.Retire(MurderController.Instance, "before the game starts");
                if (n > 0) Plugin.L.LogInfo($"[MURDERS] rescued a save: {n} solved murder(s) were still listed as active");
            }
            catch (Exception e) { Plugin.L.LogWarning("[MURDERS] before start: " + e.Message); }
        }

        // Murders marked as solved while the game starts are held back and
        // marked once it has started.
        static readonly System.Collections.Generic.List<MurderController.Murder> deferred = new System.Collections.Generic.List<MurderController.Murder>();

        /// <summary>
        /// Skipping the original method keeps the murder in its current state for now. The Contains
        /// check means a murder that is solved twice during startup is replayed only once.
        /// </summary>
        [HarmonyPrefix][HarmonyPatch(typeof(MurderController.Murder), "SetMurderState")]
        private static bool HoldSolved(MurderController.Murder __instance, MurderController.MurderState newState)
        {
            if (!starting || newState != MurderController.MurderState.SOLVED) return true;
            if (!deferred.Contains(__instance)) deferred.Add(__instance);
            Plugin.L.LogInfo($"[MURDERS] held 'solved' for murder {__instance.murderID} until the game has started");
            return false;
        }

        [HarmonyFinalizer][HarmonyPatch(typeof(CityConstructor), "StartGame")]
        private static void AfterStart()
        {
            // Must be cleared before the replay loop: otherwise HoldSolved would queue each
            // replayed SetMurderState again and skip it.
            starting = false;
            if (deferred.Count == 0) return;
            foreach (var m in deferred)
            {
                // If one murder throws, the error is logged and the loop continues with the
                // remaining murders.
                try { m.SetMurderState(MurderController.MurderState.SOLVED, true, false); }
                catch (Exception e) { Plugin.L.LogWarning("[MURDERS] solved after start: " + e.Message); }
            }
            deferred.Clear();
            // A second Retire runs once the replayed states are in place.
            try { MurderCases.Retire(MurderController.Instance, "after the game started"); } catch { }
        }

        // While an extra case stands in for the main one, the game must not
        // close the main murder case.
        [HarmonyPrefix][HarmonyPatch(typeof(MurderController), "OnCaseSolved")]
        private static bool KeepMain()
        {
            // Returning false skips the game's OnCaseSolved entirely, but only while MurderCases
            // reports the swap.
            if (!MurderCases.Swapped) return true;
            Plugin.L.LogInfo("[MURDERS] game wanted to close the main murder case after an extra case was solved: skipped");
            return false;
        }
    }
}
