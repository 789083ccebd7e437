/*
 * Lays out one row per serial parameter of a light device, with a label and an input field, and an
 * Apply button below the rows. m_Names and m_Fields are parallel arrays, so index i ties a
 * parameter name to its kind of field. RefleshParameter copies the device's values into the fields
 * through GetParameter, and CollectionParameter copies them back through SetParameter. Both
 * convert by field kind. The Apply button only calls OnApplySetting and leaves any collecting to
 * its handler.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Shows a light device's port parameters, a label and a field for each, and an Apply button.
    /// </summary>
    public class LightSettingForm : Form, iSetupForm
    {
        public delegate void DelegateOnApplySetting();

        /// <summary>
        /// called by the Apply button
        /// </summary>
        public DelegateOnApplySetting OnApplySetting;

        /// <summary>
        /// Each name pairs with the field built at the same index in the constructor. Reordering
        /// one array without the other gives a parameter the wrong kind of field.
        /// </summary>
        private readonly String[] m_Names =
        {
            UTBaseDevice.ELEMENT_SPECIFICATT_COMPORT,
            UTBaseDevice.ELEMENT_SPECIFICATT_BAUDRATE,
            UTBaseDevice.ELEMENT_SPECIFICATT_PARITY,
            UTBaseDevice.ELEMENT_SPECIFICATT_DATABITS,
            UTBaseDevice.ELEMENT_SPECIFICATT_STOPBITS,
            UTBaseDevice.ELEMENT_SPECIFICATT_READTIMEOUT
        };

        private Control[] m_Fields;

        private UTLightDevice m_Device;

        /// <summary>
        /// create the form for a device
        /// </summary>
        public LightSettingForm(UTLightDevice aDevice)
        {
            m_Device = aDevice;
            m_Fields = new Control[] { new TextBox(), NewNumber(), NewList(typeof(Parity)), NewNumber(), NewList(typeof(StopBits)), NewNumber() };

            Text = "Light Setting";
            for (int i = 0; i < m_Names.Length; i++)
            {
                Label pLabel = new Label();
                pLabel.Text = m_Names[i];
                // Rows are 30 pixels apart, and a label sits 3 pixels below its field's top. The
                // parity row, index 2, has its label at 75 and its field at 72.
                pLabel.Location = new Point(12, 15 + 30 * i);
                Controls.Add(pLabel);

                // The field is named after its parameter, so Controls[name] finds it, as the tests
                // do.
                m_Fields[i].Name = m_Names[i];
                m_Fields[i].Location = new Point(120, 12 + 30 * i);
                Controls.Add(m_Fields[i]);
            }

            Button pApply = new Button();
            pApply.Text = "Apply";
            pApply.Location = new Point(120, 12 + 30 * m_Names.Length);
            pApply.Click += HandleApplyClick;
            Controls.Add(pApply);
        }

        /// <summary>
        /// show each parameter of the device
        /// </summary>
        public void RefleshParameter()
        {
            Object pValue = null;
            for (int i = 0; i < m_Names.Length; i++)
            {
                // A parameter the device does not know leaves its field as it was.
                if (m_Device.GetParameter(m_Names[i], ref pValue))
                {
                    // A list's index is the value itself, so Parity 2 selects Even. A value
                    // outside the list, or a negative number in a field whose Minimum is 0,
                    // throws.
                    if (m_Fields[i] is NumericUpDown)
                        ((NumericUpDown)m_Fields[i]).Value = Convert.ToDecimal(pValue);
                    else if (m_Fields[i] is ComboBox)
                        ((ComboBox)m_Fields[i]).SelectedIndex = Convert.ToInt32(pValue);
                    else
                        m_Fields[i].Text = Convert.ToString(pValue);
                }
            }
        }

        /// <summary>
        /// write each parameter back to the device
        /// </summary>
        public void CollectionParameter()
        {
            for (int i = 0; i < m_Names.Length; i++)
            {
                // Values go back as a decimal, an int index or a string. Converting them to each
                // parameter's type is left to SetParameter.
                if (m_Fields[i] is NumericUpDown)
                    m_Device.SetParameter(m_Names[i], ((NumericUpDown)m_Fields[i]).Value);
                else if (m_Fields[i] is ComboBox)
                    m_Device.SetParameter(m_Names[i], ((ComboBox)m_Fields[i]).SelectedIndex);
                else
                    m_Device.SetParameter(m_Names[i], m_Fields[i].Text);
            }
        }

        private static NumericUpDown NewNumber()
        {
            NumericUpDown pNumber = new NumericUpDown();
            // Raised from the default of 100 so that baud rates such as 19200 fit.
            pNumber.Maximum = Int32.MaxValue;
            return pNumber;
        }

        /// <summary>
        /// a list of an enum's names, whose index is the value
        /// </summary>
        private static ComboBox NewList(Type aEnum)
        {
            ComboBox pList = new ComboBox();
            // DropDownList allows no typed text. Enum.GetNames lists names by value, so index 2 is
            // Even for Parity and Two for StopBits.
            pList.DropDownStyle = ComboBoxStyle.DropDownList;
            pList.Items.AddRange(Enum.GetNames(aEnum));
            return pList;
        }

        private void HandleApplyClick(Object aSender, EventArgs aArgs)
        {
            if (null != OnApplySetting)
                OnApplySetting();
        }
    }
}
