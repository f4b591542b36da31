// Stands in for the RentaDex host (RentaDex.Core.Design): UIMethodInvoker asks for a method's
// parameters in a plain dialog, one editor a parameter (the editor the settings name where
// WinForms has one: a check box, a drop-down or checked list for the select data, a text box with
// a browse button for FileNameEditor and FolderNameEditor, else a text box), raises the settings'
// PropertyChangedMethod when a value changes and ValidationMethod for each value on OK, and then
// invokes the method with the values converted to its parameter types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using RentaDex.Core.DesignControls;

namespace RentaDex.Core.Design
{
    /// <summary>Which parameters get an editor: All of them (the only option the plug-ins use).</summary>
    [Flags]
    public enum UIInvokeEditorOptions
    {
        None = 0,
        All = 1
    }

    public class EditorValidateEventArgs : EventArgs
    {
        public string ParamName { get; set; }
        public object ParamValue { get; set; }
        /// <summary>Set by the handler: the value is refused, with ErrorMessage.</summary>
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class EditorPropertyChangedEventArgs : EventArgs
    {
        public string PropertyName { get; set; }
        public object NewValue { get; set; }
        /// <summary>New values the handler gives other parameters.</summary>
        public IDictionary<string, object> UpdatePropertyValues { get; } = new Dictionary<string, object>();
        public bool NeedsRefresh { get; set; }
    }

    public class UIEditorSettings
    {
        public UIEditorSettings(object value, string label)
        {
            Value = value;
            Label = label;
            Lines = 1;
        }

        public UIEditorSettings(Type editorType, int lines = 1, object value = null, string label = null)
        {
            EditorType = editorType;
            Lines = lines;
            Value = value;
            Label = label;
        }

        public Type EditorType { get; private set; }
        public int Lines { get; private set; }
        public object Value { get; private set; }
        public string Label { get; private set; }
    }

    public class UIMethodInvokerSettings
    {
        public string DialogCaption { get; set; }
        public Size DialogSize { get; set; }
        public int DialogLabelWidth { get; set; }
        public object Instance { get; set; }
        public MethodInfo Method { get; set; }
        public UIInvokeEditorOptions EditorOptions { get; set; }
        public Dictionary<string, UIEditorSettings> ParamEditorSettingsMap { get; set; }
        public EventHandler<EditorValidateEventArgs> ValidationMethod { get; set; }
        public EventHandler<EditorPropertyChangedEventArgs> PropertyChangedMethod { get; set; }
    }

    public class UIMethodInvoker
    {
        /// <summary>
        /// For a host without a window: when set, it gives the values the user would enter (in
        /// order; null cancels) instead of the dialog.
        /// </summary>
        public static Func<UIMethodInvokerSettings, IEnumerable<KeyValuePair<string, object>>> Answer { get; set; }

        /// <summary>Asks for the parameters and invokes the method; false when the user cancels.</summary>
        public bool UIExecute(UIMethodInvokerSettings settings)
        {
            var parameters = settings.Method.GetParameters();
            var values = new Dictionary<string, object>();
            foreach (var p in parameters)
            {
                UIEditorSettings s;
                values[p.Name] = settings.ParamEditorSettingsMap != null && settings.ParamEditorSettingsMap.TryGetValue(p.Name, out s) ? s.Value : null;
            }
            if (Answer != null)
            {
                var answers = Answer(settings);
                if (answers == null) return false;
                foreach (var a in answers) Change(settings, values, a.Key, a.Value);
                if (Validate(settings, values) != null) return false;
            }
            else
            {
                using (var dialog = new InvokerDialog(settings, values))
                {
                    if (dialog.ShowDialog(RentaDex.Core.Forms.UIContext.Current == null ? null : RentaDex.Core.Forms.UIContext.Current.MainForm) != DialogResult.OK) return false;
                }
            }
            settings.Method.Invoke(settings.Instance, parameters.Select(p => Convert(values[p.Name], p.ParameterType)).ToArray());
            return true;
        }

        /// <summary>Sets a value and raises PropertyChangedMethod; gives the names of the values its handler changed.</summary>
        internal static ICollection<string> Change(UIMethodInvokerSettings settings, Dictionary<string, object> values, string name, object value)
        {
            values[name] = value;
            var args = new EditorPropertyChangedEventArgs { PropertyName = name, NewValue = value };
            if (settings.PropertyChangedMethod != null) settings.PropertyChangedMethod(settings.Instance, args);
            foreach (var u in args.UpdatePropertyValues) values[u.Key] = u.Value;
            return args.UpdatePropertyValues.Keys;
        }

        /// <summary>Raises ValidationMethod for each value; gives the first refusal's message, or null.</summary>
        internal static string Validate(UIMethodInvokerSettings settings, Dictionary<string, object> values)
        {
            foreach (var v in values)
            {
                var args = new EditorValidateEventArgs { ParamName = v.Key, ParamValue = v.Value };
                if (settings.ValidationMethod != null) settings.ValidationMethod(settings.Instance, args);
                if (args.Cancel) return args.ErrorMessage ?? v.Key;
            }
            return null;
        }

        internal static object Convert(object value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (value == null) return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (value is string && ((string)value).Length == 0 && (underlying != null || !type.IsValueType)) return null;
            return TypeDescriptor.GetConverter(underlying ?? type).ConvertFrom(null, CultureInfo.InvariantCulture, value);
        }
    }

    /// <summary>The parameter dialog: a label and an editor a parameter, OK and Cancel.</summary>
    internal class InvokerDialog : Form
    {
        private readonly UIMethodInvokerSettings settings;
        private readonly Dictionary<string, object> values;
        private readonly Dictionary<string, Action> loads = new Dictionary<string, Action>();
        private readonly Dictionary<string, Func<object>> reads = new Dictionary<string, Func<object>>();

        internal InvokerDialog(UIMethodInvokerSettings settings, Dictionary<string, object> values)
        {
            this.settings = settings;
            this.values = values;
            Text = settings.DialogCaption;
            StartPosition = FormStartPosition.CenterParent;
            var table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, settings.DialogLabelWidth > 0 ? settings.DialogLabelWidth : 200));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int height = 80;
            foreach (var p in settings.Method.GetParameters())
            {
                UIEditorSettings s = null;
                if (settings.ParamEditorSettingsMap != null) settings.ParamEditorSettingsMap.TryGetValue(p.Name, out s);
                var editor = Editor(p, s);
                editor.Dock = DockStyle.Fill;
                table.Controls.Add(new Label { Text = s == null || s.Label == null ? p.Name : s.Label, Dock = DockStyle.Fill });
                table.Controls.Add(editor);
                height += editor.Height + 8;
                loads[p.Name]();
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.None };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (o, e) => Accept();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = settings.DialogSize.IsEmpty ? new Size(460, Math.Min(height, 600)) : settings.DialogSize;
        }

        private Control Editor(ParameterInfo p, UIEditorSettings s)
        {
            string name = p.Name;
            Type type = s == null ? null : s.EditorType;
            if (type == typeof(InplaceBoolEditor) || (type == null && p.ParameterType == typeof(bool)))
            {
                var box = new CheckBox();
                loads[name] = () => box.Checked = values[name] is bool && (bool)values[name];
                reads[name] = () => box.Checked;
                box.CheckedChanged += (o, e) => Changed(name);
                return box;
            }
            if (values[name] is SingleSelectData)
            {
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                loads[name] = () =>
                {
                    var data = (SingleSelectData)values[name];
                    combo.Items.Clear();
                    if (data.DataSource != null) combo.Items.AddRange(data.DataSource.Cast<object>().ToArray());
                    combo.SelectedItem = data.SelectedValue;
                };
                reads[name] = () => { ((SingleSelectData)values[name]).SelectedValue = combo.SelectedItem; return values[name]; };
                return combo;
            }
            if (values[name] is MultiSelectData)
            {
                var list = new CheckedListBox { CheckOnClick = true, Height = 16 * Math.Max(s == null ? 4 : s.Lines, 2) };
                loads[name] = () =>
                {
                    var data = (MultiSelectData)values[name];
                    list.Items.Clear();
                    list.DisplayMember = data.DisplayMember;
                    var selected = (data.SelectedValues ?? new object[0]).Cast<object>().ToList();
                    foreach (var item in (data.DataSource ?? new object[0]).Cast<object>()) list.Items.Add(item, selected.Contains(Member(item, data.ValueMember)));
                };
                reads[name] = () =>
                {
                    var data = (MultiSelectData)values[name];
                    data.SelectedValues = list.CheckedItems.Cast<object>().Select(i => Member(i, data.ValueMember)).ToArray();
                    return data;
                };
                return list;
            }
            var text = new TextBox { Multiline = s != null && s.Lines > 1 };
            if (text.Multiline) text.Height = 16 * s.Lines;
            loads[name] = () => text.Text = values[name] == null ? string.Empty : System.Convert.ToString(values[name], CultureInfo.InvariantCulture);
            reads[name] = () => text.Text;
            text.Leave += (o, e) => Changed(name);
            if (type == null || !typeof(FileNameEditor).IsAssignableFrom(type) && !typeof(FolderNameEditor).IsAssignableFrom(type)) return text;
            // FileNameEditor, FolderNameEditor (Mono does not implement their EditValue) and
            // MultiOpenFileNameEditor: their dialog behind a browse button.
            var panel = new Panel { Height = 26 };
            var browse = new Button { Text = "Browse", Dock = DockStyle.Right, Width = 70 };
            text.Dock = DockStyle.Fill;
            browse.Click += (o, e) =>
            {
                if (typeof(FolderNameEditor).IsAssignableFrom(type))
                {
                    using (var dialog = new FolderBrowserDialog { SelectedPath = text.Text })
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK) text.Text = dialog.SelectedPath;
                    }
                }
                else
                {
                    using (var dialog = new OpenFileDialog { Multiselect = typeof(MultiOpenFileNameEditor).IsAssignableFrom(type) })
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK) text.Text = string.Join(",", dialog.FileNames);
                    }
                }
                Changed(name);
            };
            panel.Controls.Add(text);
            panel.Controls.Add(browse);
            return panel;
        }

        private static object Member(object item, string member)
        {
            return string.IsNullOrEmpty(member) ? item : item.GetType().GetProperty(member).GetValue(item, null);
        }

        private void Changed(string name)
        {
            var old = values[name];
            var value = reads[name]();
            if (Equals(old, value) && !(value is SingleSelectData) && !(value is MultiSelectData)) return;
            foreach (var updated in UIMethodInvoker.Change(settings, values, name, value).ToArray())
            {
                if (loads.ContainsKey(updated)) loads[updated]();
            }
        }

        private void Accept()
        {
            foreach (var name in reads.Keys.ToArray()) values[name] = reads[name]();
            string error = UIMethodInvoker.Validate(settings, values);
            if (error == null)
            {
                try
                {
                    foreach (var p in settings.Method.GetParameters()) UIMethodInvoker.Convert(values[p.Name], p.ParameterType);
                }
                catch (Exception e)
                {
                    error = (e.InnerException ?? e).Message;
                }
            }
            if (error != null)
            {
                MessageBox.Show(this, error, Text);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
