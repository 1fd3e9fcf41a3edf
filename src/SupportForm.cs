using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalteVik.Client
{
    // 联系客服：写下问题，提交成一张工单。
    internal sealed class SupportForm : Form
    {
        readonly Api _api;
        readonly TextBox _question = new TextBox();

        public bool TicketSubmitted { get; private set; }

        public SupportForm(Api api)
        {
            _api = api;
            Text = I18n.T("desk.contactSupport");
            ClientSize = new Size(420, 250);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            _question.Multiline = true; _question.ScrollBars = ScrollBars.Vertical;
            _question.Location = new Point(16, 16); _question.Size = new Size(388, 170);
            var submit = new Button { Text = I18n.T("desk.submit"), Location = new Point(304, 202), Size = new Size(100, 30) };
            submit.Click += (s, e) => Submit();
            Controls.AddRange(new Control[] { _question, submit });
        }

        void Submit()
        {
            string question = _question.Text.Trim();
            // An empty question is refused here and never sent.
            if (question.Length == 0)
            {
                MessageBox.Show(this, I18n.T("desk.emptyQuestion"), Text);
                return;
            }
            try
            {
                var d = _api.Post("/api/tickets", "{\"body\":" + MainForm.JsonQuote(question) + "}");
                object id;
                d.TryGetValue("id", out id);
                TicketSubmitted = true;
                MessageBox.Show(this, I18n.T("desk.ticketOk").Replace("{id}", Convert.ToString(id)), Text);
                Close();
            }
            catch (ApiError ex)
            {
                MessageBox.Show(this, I18n.T("desk.submitFail") + ex.Message, Text);
            }
        }
    }
}
