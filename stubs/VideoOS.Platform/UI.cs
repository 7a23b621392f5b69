// Stand-in for the host SDK of the video-management client (namespace VideoOS.Platform.UI): the
// dialog in which the user picks one configured item of a kind.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VideoOS.Platform.UI
{
    public class ItemPickerForm : Form
    {
        private readonly ListBox _itemList = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

        public ItemPickerForm()
        {
            Text = "Select item";
            Controls.Add(_itemList);
            // A double-click picks an item; with AutoAccept, selecting it is enough.
            _itemList.DoubleClick += (sender, e) => Accept();
            _itemList.SelectedIndexChanged += (sender, e) => { if (AutoAccept) Accept(); };
        }

        public Guid KindFilter { get; set; }
        public bool AutoAccept { get; set; }
        public Item SelectedItem { get; private set; }

        public void Init(List<Item> items)
        {
            _itemList.Items.AddRange(items.Where(item => item.FQID.Kind == KindFilter).ToArray());
        }

        private void Accept()
        {
            SelectedItem = _itemList.SelectedItem as Item;
            if (SelectedItem != null)
            {
                DialogResult = DialogResult.OK;
            }
        }
    }
}
