using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SelreLin.Judge.Net
{
    /// <summary>
    /// The entries kept on the phone. MainVM stores the list as JSON between starts.
    /// </summary>
    public abstract class JudgeItemList<T> where T : JudgeItem
    {
        public List<T> Items { get; } = new List<T>();

        /// <summary>
        /// Stores a copy of the form's item, so the form can go on to the next competitor, and
        /// returns the stored one.
        /// </summary>
        public T AddItem(T item)
        {
            var stored = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item));
            Items.Add(stored);
            return stored;
        }

        /// <summary>
        /// All items, or only those not sent yet.
        /// </summary>
        public T[] GetItems(bool all)
        {
            return Items.Where(x => all || !x.Sent).ToArray();
        }

        public void RemoveItem(T item)
        {
            Items.Remove(item);
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public class EquipmentControlList : JudgeItemList<EquipmentControlItem>
    {
    }

    public class MeasurementsList : JudgeItemList<MeasurementsItem>
    {
    }
}
