/*
 * Scores candidate corrections of a typed word, where a lower score means a more convincing
 * result, and decides whether to apply one, offer it as a hint or leave the word alone. SplitProp,
 * ItProp and ShortProps wrap candidates in Prop objects whose scores are mostly typing cost minus
 * a FreqModel frequency bonus, and RestScore prices the result of the other correction steps on
 * the same scale. Decide merges all of these into one ranked list and checks the winner against a
 * score ceiling and a required gap over the runner-up. Alternatives and SiblingForms fill the list
 * of variants, while the two IsDoubtful checks and Features give callers extra tests and a log
 * line. The public static thresholds are mutable shared settings, read on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyReverse {
    internal static class Chooser {
        /// <summary>
        /// Decide applies a normal candidate only when its score is at most LeaveScore minus
        /// MinGain (1.1 with these values) and it beats the runner-up by at least Margin.
        /// </summary>
        public static double LeaveScore = 1.3;
        public static double MinGain = 0.2;
        public static double Margin = 0.1;
        /// <summary>
        /// ShortProps scans only the first 2000 frequency-list entries, and a candidate that adds a
        /// letter at the front must be among the first 600.
        /// </summary>
        public static int ShortRankLimit = 2000;
        public static int FirstLetterRankLimit = 600;
        /// <summary>
        /// The typed short word is kept when its n-gram plausibility is above -3. ShortMaxScore and
        /// ShortMargin replace the normal ceiling and gap when the best candidate comes from
        /// ShortProps.
        /// </summary>
        public static double ShortNgram = -3;
        public static double ShortMaxScore = 0.6;
        public static double ShortMargin = 0.25;
        /// <summary>
        /// A candidate that is not applied may still be offered as a hint if its score is at most
        /// 1.25, or 0.9 for short-word candidates.
        /// </summary>
        public static double HintMax = 1.25;
        public static double ShortHintMax = 0.9;
        /// <summary>
        /// Higher is better here: a single letter gives 0.4, a listed word gives its frequency
        /// bonus capped at 0.9, an unlisted word with a frequent relative gives 0.3, and one
        /// without a relative gives -1.6.
        /// </summary>
        private static double SplitPartBonus(string w,Lang l){ if(w.Length==1)return 0.4; if(FreqModel.Rank(w,l)>0)return Math.Min(0.9,FreqModel.Bonus(w,l));
            if(!HasFrequentRelative(w,l))return -1.6; return 0.3; }
        /// <summary>
        /// Takes a root of max(4, length-2) letters, so a 7-letter word needs 5 matching letters.
        /// It then looks among the first 30000 list entries for a word starting with that root
        /// whose length differs by at most 3.
        /// </summary>
        private static bool HasFrequentRelative(string w,Lang l){ if(w.Length<5)return false;
            string root=w.Substring(0,Math.Max(4,w.Length-2)); var wl=FreqModel.List(l);
            for(int i=0;i<wl.Length&&i<30000;i++){ string c=wl[i];
                if(c.Length<root.Length) continue; if(Math.Abs(c.Length-w.Length)>3) continue;
                if(!c.StartsWith(root,StringComparison.Ordinal))continue; return true; } return false; }
        /// <summary>
        /// Works only when the text holds exactly two non-empty parts after trimming, and returns
        /// null otherwise. Example: a one-letter part (0.4) and an unknown part with no relative
        /// (-1.6) give 1.2 - 0.5*(-1.2) = 1.8.
        /// </summary>
        public static Prop SplitProp(string merged,Lang l){ var p=merged.Split(' ').Select(WordProcessor.TrimNonLetters).Where(t=>t.Length>0).ToArray();
            if(p.Length!=2)return null; string a=p[0].ToLowerInvariant().Replace('ё','е'),b=p[1].ToLowerInvariant().Replace('ё','е');
            double s=1.2-0.50*(SplitPartBonus(a,l)+SplitPartBonus(b,l)); return new Prop{Text=merged,Score=s,Source="склейка"}; }
        /// <summary>
        /// Names from the alias list get a flat 0.2. Other names are scored by typing distance
        /// minus frequency bonus.
        /// </summary>
        public static Prop ItProp(string typedCore,string fixCore,bool alias,Lang l){ double s=alias?0.2:SpellService.TypingCost(typedCore.ToLowerInvariant(),fixCore.ToLowerInvariant())-FreqModel.Bonus(fixCore,l);
            return new Prop{Text=fixCore,Score=s,Source=alias?"название IT (список ошибок)":"название IT (опечатка)"}; }

        // цена результата остальных шагов: переключение раскладки, неизвестное слово и опечатка
        // минус средняя частотность получившихся слов
        public static double RestScore(string word,string afterSwitch,string final,bool switched,Lang finalLang){
            // Lowercasing and folding ё to е make the text comparable with frequency-list entries.
            string rest=WordProcessor.TrimNonLetters(afterSwitch).ToLowerInvariant().Replace('ё','е');
            string fin=WordProcessor.TrimNonLetters(final).ToLowerInvariant().Replace('ё','е');
            double cost=switched?0.3:0;
            // Adds a further 0.6 after a layout switch when the result is a single word that is
            // neither listed nor known to be valid. A Validity result of null counts as not valid.
            if(switched&&FreqModel.Rank(fin,finalLang)==0&&fin.IndexOf(' ')<0&&!(WordProcessor.Validity(fin,finalLang)??false))cost+=0.6;
            // A result that became several words costs a flat 0.7. A single changed word costs its
            // typing distance, cut by 30% for a keyboard or sound slip.
            if(rest!=fin){ if(fin.IndexOf(' ')>=0)cost+=0.7;
                else{ double t=SpellService.TypingCost(rest,fin); if(IsSlip(rest,fin))t*=0.7; cost+=t; } }
            var parts=fin.Split(' ').Where(x=>x.Length>0).ToArray();
            // One-letter parts count 0.4 toward the average bonus. Example: switched, unchanged,
            // with a bonus of 0.5, gives 0.3 - 0.5 = -0.2.
            double bonus=parts.Length==0?0:parts.Average(x=>x.Length==1?0.4:FreqModel.Bonus(x,finalLang));
            return cost-bonus; }

        // подпись для обучающего дневника: сколько «здравого смысла» здесь от опечатки, от места
        // в словаре и от правдоподобия буквосочетаний
        public static string Features(string afterSwitch,string final,bool switched,Lang finalLang){
            string rest=WordProcessor.TrimNonLetters(afterSwitch).ToLowerInvariant().Replace('ё','е');
            string fin=WordProcessor.TrimNonLetters(final).ToLowerInvariant().Replace('ё','е');
            // Uses the same costs as RestScore but without the slip discount. A rank of -1 marks a
            // result made of several words.
            double cost=rest==fin?0:(fin.IndexOf(' ')>=0?0.7:SpellService.TypingCost(rest,fin));
            int rank=fin.IndexOf(' ')>=0?-1:FreqModel.Rank(fin,finalLang);
            bool word=fin.IndexOf(' ')<0&&(WordProcessor.Validity(fin,finalLang)??false);
            return "длина="+rest.Length+" опечатка="+cost.ToString("0.00")+" место="+rank
                +" раскладка="+(switched?1:0)+" разл="+(fin.Length-rest.Length)+" слово="+(word?1:0)
                +" ит="+(ItWords.Is(fin,finalLang)?1:0)
                +" правд="+(NgramModel.IsAvailable?NgramModel.Score(rest,finalLang).ToString("0.00"):"0");
        }

        // та же длина и не больше двух замен соседними по клавиатуре или похожими по звучанию буквами
        private static bool IsSlip(string a,string b){
            // Equal strings return false because n stays 0. The loop stops as soon as a third
            // difference is found.
            if(a.Length!=b.Length)return false;
            int n=0;
            for(int i=0;i<a.Length;i++) if(a[i]!=b[i]){
                if(!SpellService.SoundAlike(a[i],b[i])&&!SpellService.KeysAdjacent(a[i],b[i]))return false;
                if(++n>2)return false; }
            return n>0; }

        /// <summary>
        /// Thresholds for IsDoubtfulRare: the typed word length from which rarity is ignored, and
        /// the rank band where typing cost and plausibility decide.
        /// </summary>
        public static int RareRank = 20000,RareLen=8;
        public static double Rare2Cost=1.9,Rare2Plaus=-3.5; public static int Rare2Rank=3000;
        public static double AutoMax=99;
        /// <summary>
        /// The empty ending lets the bare root count as a form.
        /// </summary>
        private static readonly string[] RuEndings=new[]{"","а","е","и","о","у","ы","ю","я","ь","м","т","ш","л","й",
            "ть","ет","ут","ют","ит","ат","ят","ем","им","ла","ли","ло","ый","ой","ий","ая","ое","ые","ов","ах","ам"};
        private static readonly string[] EnEndings=new[]{"","s","es","ed","d","ing","er","ly","y","e"};
        // родственные формы: такие же буквы в начале, разные окончания — «слова», «слово»
        private static IEnumerable<string> SiblingForms(string word,Lang lang){
            var outl=new List<string>();
            if(word.Length<4)return outl;
            var endings=lang==Lang.Ru?RuEndings:EnEndings;
            // Cuts one or two final letters and appends each ending, so for example "слова" cut by
            // one plus "о" yields "слово" if that word is listed.
            for(int cut=1;cut<=2;cut++){ string root=word.Substring(0,word.Length-cut);
                if(root.Length<3)continue;
                foreach(var e in endings){ string c=root+e;
                    if(c==word||c.Length<4)continue;
                    // Only forms ranked between 1 and 30000 are kept. The list check prevents
                    // duplicates.
                    if(FreqModel.Rank(c,lang)<=0||FreqModel.Rank(c,lang)>30000)continue;
                    if(!outl.Contains(c))outl.Add(c); } }
            return outl; }

        // после переключения раскладки вышло неизвестное слово: нет ни в списке слов, ни в словаре,
        // ни среди сокращений и названий IT
        public static bool IsDoubtfulSwitchToUnknown(string final,Lang finalLang){ string b=WordProcessor.TrimNonLetters(final);
            // Short words, several words and strings containing non-letters are never reported.
            if(b.Length<3||b.IndexOf(' ')>=0||!b.All(char.IsLetter))return false;
            string bl=b.ToLowerInvariant().Replace('ё','е');
            if(FreqModel.Rank(bl,finalLang)>0||(WordProcessor.Validity(b,finalLang)??false))return false;
            if(WordProcessor.IsAbbreviation(bl,finalLang)||ItWords.Is(bl,finalLang))return false;
            return true; }

        // редкое слово: нет в списке или стоит дальше RareRank, либо дальше Rare2Rank
        // и сильно отличается от набранного
        public static bool IsDoubtfulRare(string afterSwitch,string final,Lang finalLang){
            string rest=WordProcessor.TrimNonLetters(afterSwitch).ToLowerInvariant().Replace('ё','е');
            string fin=WordProcessor.TrimNonLetters(final).ToLowerInvariant().Replace('ё','е');
            // Multi-word results, unchanged words and typed words of 8 or more letters are not
            // treated as rare.
            if(fin.IndexOf(' ')>=0||rest==fin)return false;
            if(rest.Length>=RareLen)return false;
            int rank=FreqModel.Rank(fin,finalLang);
            if(rank==0||rank>RareRank)return true;
            // Ranks 1–3000 are common enough. Ranks 3001–20000 count as rare only when the change
            // is costly (1.9 or more) and the typed text itself looked plausible, or when no
            // n-gram model is loaded.
            if(rank<=Rare2Rank)return false;
            return SpellService.TypingCost(rest,fin)>=Rare2Cost
                && (!NgramModel.IsAvailable||NgramModel.Score(rest,finalLang)>Rare2Plaus); }
        /// <summary>
        /// Picks the lowest-scoring candidate. The result is applied (KeepRest tells whether it is
        /// the other steps' result), a hint with variants, or a refusal with Text left null and
        /// only Why set.
        /// </summary>
        public static Decision Decide(List<Prop>props,string rest,double restScore,bool hintAllowed){
            var res=new Decision();
            var all=new List<Prop>();
            // Null candidates are dropped. Candidates that require the rest result to be unchanged
            // take part only when rest is null.
            foreach(var p in props)if(p!=null&&(!p.NeedsRestUnchanged||rest==null))all.Add(p);
            if(rest!=null)all.Add(new Prop{Text=rest,Score=restScore,Source="остальные шаги"});
            if(all.Count==0)return res;
            // With no competitor, the rest result is kept with an infinite margin.
            if(all.Count==1&&rest!=null){res.KeepRest=true;res.Text=rest;res.Score=restScore;
                res.Margin=double.PositiveInfinity;res.Why="остальные шаги";return res;}
            var eff=new List<Prop>();
            // Collapses case-insensitive duplicates, keeping the lowest score. If a duplicate came
            // from the other steps, the kept Prop, which may belong to the caller, is relabelled
            // as that source.
            foreach(var p in all.OrderBy(x=>x.Score)){var same=eff.FirstOrDefault(u=>string.Equals(u.Text,p.Text,StringComparison.OrdinalIgnoreCase));
                if(same==null)eff.Add(p);else if(p.Source=="остальные шаги")same.Source="остальные шаги";}
            var best=eff[0];var alt=eff.Count>1?eff[1]:null;
            bool shortRule=best.Source=="короткое слово";
            // The rest result has no ceiling, so it can fail only on the margin.
            double leaveScore=best.Source=="остальные шаги"?double.MaxValue:shortRule?ShortMaxScore:LeaveScore-MinGain;
            double margin=shortRule?ShortMargin:Margin;
            res.Score=best.Score;res.Margin=alt==null?double.PositiveInfinity:alt.Score-best.Score;
            bool cheapEnough=best.Score<=leaveScore;
            // Example: best 0.50 and runner-up 0.55 differ by 0.05, which is below 0.1, so the
            // best is not applied but can become a hint.
            bool tooClose=alt!=null&&(alt.Score-best.Score)<margin;
            if(cheapEnough&&!tooClose){res.KeepRest=best.Source=="остальные шаги";res.Text=best.Text;
                res.Why=best.Source+" «"+best.Text+"» ("+best.Score.ToString("0.00")+")";return res;}
            double hintMax=shortRule?ShortHintMax:HintMax;
            // Variants are taken in score order, up to MaxVariants, each within hintMax and not a
            // case-insensitive repeat.
            if(hintAllowed&&best.Score<=hintMax){res.Hint=true;res.Text=best.Text;
                var variants=new List<string>{best.Text};
                foreach(var v in eff.Skip(1))if(variants.Count<MaxVariants&&v.Score<=hintMax
                    &&!variants.Any(x=>string.Equals(x,v.Text,StringComparison.OrdinalIgnoreCase)))variants.Add(v.Text);
                res.Variants=variants.ToArray();
                res.Why="подсказка: "+string.Join(" | ",variants)+" ("+best.Score.ToString("0.00")+(tooClose?", близко к «"+alt.Text+"»":"")+")";return res;}
            // Explains whichever test failed: the score ceiling, or a gap that was too small.
            res.Why=!cheapEnough
                ?"лучший вариант «"+best.Text+"» ("+best.Score.ToString("0.00")+") не намного лучше, чем оставить как есть"
                :"«"+best.Text+"» ("+best.Score.ToString("0.00")+") и «"+alt.Text+"» ("+alt.Score.ToString("0.00")+") слишком близки";
            return res;
        }

        /// <summary>
        /// One candidate: its Text, its Score (lower is better), a Source label that Decide
        /// compares, and a flag that limits it to cases where the rest result is absent.
        /// </summary>
        public sealed class Prop { public string Text; public double Score; public string Source; public bool NeedsRestUnchanged; }
        /// <summary>
        /// Score and Margin stay NaN when Decide has nothing to choose from.
        /// </summary>
        public sealed class Decision { public string Text; public bool KeepRest, Hint; public string[] Variants; public string Why; public double Score=double.NaN, Margin=double.NaN; }
        public const int MaxVariants=3;

        // короткие слова (2–3 буквы): неправдоподобное набранное слово заменяется частым словом
        // из начала списка, отличающимся одной буквой
        public static void ShortProps(string word,Lang cur,AppSettings s,bool sentenceStart,List<Prop> props){ string core=WordProcessor.TrimNonLetters(word);
            if(core.Length<2||core.Length>3||!core.All(char.IsLetter)||cur==Lang.Auto)return;
            // More than three surrounding non-letter characters disqualify the word.
            if(word.Length>core.Length+3)return;
            if(core.Any(char.IsDigit))return;
            // A capital letter is accepted only at the start of a sentence. A fully uppercase word
            // is never changed.
            if(char.IsUpper(core[0])&&!sentenceStart)return;
            if(core.Length>1&&core.All(char.IsUpper))return;
            if(LayoutConverter.ScriptOf(core)!=cur)return;
            string cl=core.ToLowerInvariant().Replace('ё','е');
            if(WordProcessor.IsUserWord(core,s)||ItWords.Is(cl,cur)||WordProcessor.IsAbbreviation(cl,cur)||WordProcessor.IsCommonShortWord(cl,cur))return;
            if(s.LearnedNoTypo.Any(u=>string.Equals(u,core,StringComparison.OrdinalIgnoreCase)))return;
            int rankSelf=FreqModel.Rank(cl,cur);
            // Words ranked 1–2999, and words whose Validity is true or unknown, are left alone.
            // Only a definite false continues.
            if(rankSelf>0&&rankSelf<3000)return; if(WordProcessor.Validity(core,cur)!=false)return;
            string vow=cur==Lang.Ru?"аеёиоуыэюя":"aeiouy";
            if(!cl.Any(ch=>vow.IndexOf(ch)>=0))return;
            // If the same keys in the other layout give a common word, an abbreviation or a word
            // ranked up to 5000, no short-word candidates are made.
            var other=LayoutConverter.Other(cur); string conv=LayoutConverter.Convert(core,cur);
            if(conv!=core&&conv.All(char.IsLetter)&&LayoutConverter.ScriptOf(conv)==other){
                if(WordProcessor.IsCommonShortWord(conv,other)||WordProcessor.IsAbbreviation(conv,other)){return;}
                int rk=FreqModel.Rank(conv,other);
                if(rk>0&&rk<=5000)return; }
            if(SpellDecoder.Trace!=null)SpellDecoder.Trace.AppendLine("      короткое слово «"+cl+"»: похожесть на слово "
                +NgramModel.Score(cl,cur).ToString("0.00"));
            if(NgramModel.IsAvailable&&NgramModel.Score(cl,cur)>ShortNgram)return;
            string[] list=FreqModel.List(cur);
            var cand=new Dictionary<string,double>();
            for(int i=0;i<list.Length&&i<ShortRankLimit;i++){ string c=list[i];
                if(c.Length<2||c.Length>4)continue;
                if(!c.All(char.IsLetter)||LayoutConverter.ScriptOf(c)!=cur)continue;
                double diff=-1;
                // Adding a letter costs 1.0 at the front and 0.9 elsewhere. For example, "то"
                // reached from "это" by removing position 0 costs 1.0.
                if(c.Length==cl.Length+1){
                    for(int p=0;p<c.Length;p++) if(c.Remove(p,1)==cl){ diff=p==0?1.0:0.9; break; }
                } else if(c.Length==cl.Length-1&&c.Length>=2){
                    for(int p=0;p<cl.Length;p++) if(cl.Remove(p,1)==c){ diff=1.5; break; }
                } else if(c.Length==cl.Length){
                    int miss=0,mi=-1;
                    for(int p=0;p<cl.Length;p++) if(cl[p]!=c[p]){miss++;mi=p;}
                    if(miss==1&&SpellService.KeysAdjacent(cl[mi],c[mi]))diff=1.5;
                }
                if(diff<0)continue;
                // A listed typed word can only be replaced by a word at least 20 times higher in
                // the list. With rankSelf 4000, only the first 200 entries qualify.
                if(rankSelf>0&&(i+1)*20>rankSelf)continue;
                if(diff==1.0&&i>=FirstLetterRankLimit)continue;
                double cost=diff-FreqModel.Bonus(c,cur);
                if(!cand.TryGetValue(c,out var old)||cost<old)cand[c]=cost; }
            // The case of the typed word is copied onto each replacement.
            foreach(var kv in cand.OrderBy(x=>x.Value).Take(3)){ int at=word.IndexOf(core,StringComparison.Ordinal);if(at<0)return; string m=SpellService.MatchCase(core,kv.Key);
                props.Add(new Prop{Text=word.Substring(0,at)+m+word.Substring(at+core.Length),
                    Score=kv.Value,Source="короткое слово",NeedsRestUnchanged=true}); }
        }

        // до MaxVariants вариантов для выбора: сначала уже найденные, затем близкие по набору слова
        // из подсказок проверки, генератора и родственных форм
        public static string[] Alternatives(string afterSwitch,string primaryFull,Lang lang,string[] already){
            // The list always starts with already, or with primaryFull when already is empty, and
            // never exceeds MaxVariants entries.
            var outl=new List<string>();
            if(already!=null)outl.AddRange(already);
            if(outl.Count==0)outl.Add(primaryFull);
            if(outl.Count>=MaxVariants)return outl.Take(MaxVariants).ToArray();
            try{
                string rest=WordProcessor.TrimNonLetters(afterSwitch);
                string prim=WordProcessor.TrimNonLetters(primaryFull);
                // Extra variants are searched only for 3 or more letters in the requested script.
                if(rest.Length<3||!rest.All(char.IsLetter)||LayoutConverter.ScriptOf(rest)!=lang)return outl.ToArray();
                string restLower=rest.ToLowerInvariant().Replace('ё','е');
                // pre and post keep the punctuation around the chosen word, so each variant is
                // rebuilt in the same frame.
                int at=primaryFull.IndexOf(prim,StringComparison.Ordinal);
                if(at<0||prim.Length==0)return outl.ToArray();
                string pre=primaryFull.Substring(0,at);
                string post=primaryFull.Substring(at+prim.Length);
                string primaryLower=prim.ToLowerInvariant().Replace('ё','е');
                // The chosen word's own cost is the baseline. Other words may be at most 0.9
                // worse.
                double primCost=SpellService.TypingCost(restLower,primaryLower)-FreqModel.Bonus(primaryLower,lang)-Bigrams.CtxBonus(primaryLower,lang);
                var best=new Dictionary<string,double>();
                var sources=new List<string>();
                // A failing suggestion source is skipped and the others are still used.
                try{ sources.AddRange(SpellService.Suggest(restLower,lang,8)); } catch{}
                try{ sources.AddRange(SpellGenerator.Candidates(restLower,lang,8)); } catch{}
                // родственные формы выбранного слова
                sources.AddRange(SiblingForms(primaryLower,lang));
                foreach(var cand in sources){
                    if(string.IsNullOrEmpty(cand)||cand.IndexOf(' ')>=0||cand.IndexOf('-')>=0)continue;
                    string cl=cand.ToLowerInvariant().Replace('ё','е');
                    if(cl==restLower||cl==primaryLower||cl.Length<2||!cl.All(char.IsLetter))continue;
                    // Candidates must be listed in the frequency list or be known valid words.
                    if(!((WordProcessor.Validity(cl,lang)??false)||FreqModel.Rank(cl,lang)!=0))continue;
                    double c=SpellService.TypingCost(restLower,cl);
                    if(c>2.4)continue;
                    double cost=c-FreqModel.Bonus(cl,lang)-Bigrams.CtxBonus(cl,lang);
                    int common=0;
                    while(common<cl.Length&&common<primaryLower.Length&&cl[common]==primaryLower[common])common++;
                    // A shared prefix of at least max(4, length-2) letters gives a 0.5 discount.
                    // For the 5-letter "слово", 4 shared letters are enough.
                    if(common>=Math.Max(4,primaryLower.Length-2))cost-=0.5;
                    if(cost>primCost+0.9)continue;
                    if(!best.TryGetValue(cl,out var old)||cost<old)best[cl]=cost; }
                foreach(var kv in best.OrderBy(x=>x.Value)){
                    if(outl.Count>=MaxVariants)break;
                    string txt=pre+SpellService.MatchCase(rest,kv.Key)+post;
                    if(!outl.Any(x=>string.Equals(x,txt,StringComparison.OrdinalIgnoreCase)))outl.Add(txt); }
            }catch{}
            return outl.ToArray();
        }
    }
}
