/*
 * Entries a judge makes on the phone for one competitor, either equipment control verdicts or body
 * measurements, kept until sent. The setters of JudgeItem and EquipmentControlItem raise
 * PropertyChanged through ViewModelBase, so bound views refresh. The [JsonIgnore] display texts
 * stay out of the JSON that JudgeItemList uses to copy and store items and that JudgeClient sends.
 * DisplayDetail builds each item's detail line from the translated resource strings.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SelreLin.Judge.Helpers;
using SelreLin.Judge.ViewModel;
using Resources = SelreLin.AppResources.Resources;

namespace SelreLin.Judge.Net
{
    /// <summary>
    /// Written as the member name, such as "Warning", rather than a number, in stored and sent
    /// JSON; the names are also the resource keys DisplayDetail looks up, so renaming one changes
    /// both.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EquipmentFlag
    {
        OK,
        Advice,
        Warning,
        DSQ,
    }

    /// <summary>
    /// An entry made on the phone for one competitor, kept until it is sent.
    /// </summary>
    public abstract class JudgeItem : ViewModelBase
    {
        JudgeCompetitor _competitor;
        public JudgeCompetitor Competitor
        {
            get => _competitor;
            // Notifies on every set, even when the value is unchanged.
            set
            {
                _competitor = value;
                SetPropertyChanged(nameof(Competitor));
            }
        }

        bool _sent;
        /// <summary>
        /// SentToColorConverter colours an item by this flag, and GetItems(false) leaves sent items
        /// out.
        /// </summary>
        public bool Sent
        {
            get => _sent;
            set
            {
                _sent = value;
                SetPropertyChanged(nameof(Sent));
            }
        }

        /// <summary>
        /// DisplayText is null when there is no competitor.
        /// </summary>
        [JsonIgnore]
        public string DisplayText => Competitor?.DisplayName;

        [JsonIgnore]
        public abstract string DisplayDetail { get; }
    }

    public class EquipmentControlItem : JudgeItem
    {
        JudgeRound _round;
        public JudgeRound Round
        {
            get => _round;
            set
            {
                _round = value;
                SetPropertyChanged(nameof(Round));
            }
        }

        EquipmentFlag _flag;
        public EquipmentFlag Flag
        {
            get => _flag;
            set
            {
                _flag = value;
                SetPropertyChanged(nameof(Flag));
            }
        }

        string _reason;
        public string Reason
        {
            get => _reason;
            set
            {
                _reason = value;
                SetPropertyChanged(nameof(Reason));
            }
        }

        /// <summary>
        /// The verdict in the judge's language, then the reason: "Warning: Suit".
        /// </summary>
        public override string DisplayDetail
        {
            get
            {
                // A flag with no resource gives null from ResourceManager, so the detail becomes
                // just ": Suit", or empty when there is no reason.
                var verdict = Resources.ResourceManager.GetString(Flag.ToString(), Resources.Culture);
                return string.IsNullOrEmpty(Reason) ? verdict : $"{verdict}: {Reason}";
            }
        }
    }

    public class MeasurementsItem : JudgeItem
    {
        /// <summary>
        /// Kept as the typed text, so a field that is not a number is stored as typed; IsValid
        /// checks the six number fields.
        /// </summary>
        public string Skis { get; set; }
        public string Height { get; set; }
        public string Crotch { get; set; }
        public string Neck { get; set; }
        public string Arm { get; set; }
        public string Foot { get; set; }
        public string MeasuredBy { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Every number field is empty or a number, read as MeasurementsPanel reads them.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => new[] { Skis, Height, Crotch, Neck, Arm, Foot }.All(DecimalHelper.IsEmptyOrNumber);

        /// <summary>
        /// The filled fields: "Skis 245, Height 175, Measured by Eva".
        /// </summary>
        public override string DisplayDetail => string.Join(", ", new[]
        {
            (Resources.Skis, Skis), (Resources.Height, Height), (Resources.Crotch, Crotch), (Resources.Neck, Neck),
            (Resources.Arm, Arm), (Resources.Foot, Foot), (Resources.MeasuredBy, MeasuredBy), (Resources.Comment, Comment),
        }.Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => $"{x.Item1} {x.Item2}"));
    }
}
