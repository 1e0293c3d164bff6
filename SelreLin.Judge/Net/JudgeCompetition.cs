/*
 * Shapes of the competition that JudgeClient.GetCompetition reads from the server's JSON: its
 * competitors, with their earlier measurements, and its rounds.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelreLin.Judge.Net
{
    public class JudgeCompetition
    {
        public int Id { get; set; }

        /// <summary>
        /// When the server handed the competition out, in UTC.
        /// </summary>
        public DateTime Updated { get; set; }

        /// <summary>
        /// A body without these keys leaves them as empty lists rather than null.
        /// </summary>
        public List<JudgeCompetitor> Competitors { get; set; } = new List<JudgeCompetitor>();
        public List<JudgeRound> Rounds { get; set; } = new List<JudgeRound>();
    }

    /// <summary>
    /// A competitor, with the measurements taken at earlier competitions.
    /// </summary>
    public class JudgeCompetitor
    {
        public string Bib { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Null when no earlier value was sent.
        /// </summary>
        public decimal? Skis { get; set; }
        public decimal? Height { get; set; }
        public decimal? Crotch { get; set; }
        public decimal? Neck { get; set; }
        public decimal? Arm { get; set; }
        public decimal? Foot { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Not read from the JSON; bib "12" and name "Lee" give "12 Lee", and a null bib gives a
        /// leading space.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => $"{Bib} {Name}";
    }

    public class JudgeRound
    {
        public string Name { get; set; }
        public int Order { get; set; }
    }
}
