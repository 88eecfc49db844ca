/*
 * Builds the license dialog entirely in code, deciding its layout from a license state read once
 * when the window is created. That state sets the status colour, whether the key box is prefilled,
 * whether a remove button appears, and whether the key box takes focus. The Activate local
 * function checks the key, then passes both the key and the response code to
 * LicenseManager.Register. It closes the dialog on success and stays open with the problem shown
 * on failure. Removing the key also closes the window, so the captured state is never shown after
 * it changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BatchPrint.App.Controls;
using BatchPrint.Core.Licensing;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Views;

public sealed class LicenseWindow : DialogWindow
{
	public LicenseWindow()
	{
		Title = L.T("许可证");
		AutomationProperties.SetAutomationId(this, "LicenseWindow");
		IconGlyph = "\uE192";
		Width = 600;
		SizeToContent = SizeToContent.Height;

		// Snapshot read once; nothing below re-reads it, which is why every license change ends by
		// closing the window.
		var st = LicenseManager.Current;
		var status = new TextBlock
		{
			Text = LicenseManager.Describe(st),
			TextWrapping = TextWrapping.Wrap,
			FontWeight = FontWeights.Bold,
			Margin = new Thickness(0, 0, 0, 12),
			Foreground = st.IsLicensed ? (Brush)FindResource("OkBrush") : (Brush)FindResource("ErrorBrush")
		};
		AutomationProperties.SetAutomationId(status, "LicenseStatus");

		var key = MakeCode("LicenseKeyBox", text: st.IsLicensed ? st.Key : "");
		// The request code is generated when the window opens and is read-only, so the user can
		// only copy it.
		var request = MakeCode("RequestCodeBox", readOnly: true, text: LicenseManager.RequestCode());
		var response = MakeCode("ResponseCodeBox");

		var copy = Ui.Secondary(L.T("复制请求码"), (_, _) =>
		{
			try
			{
				// Any exception from the clipboard is swallowed, so a failed copy leaves the click
				// silently doing nothing.
				Clipboard.SetText(request.Text);
			}
			catch
			{
			}
		});
		copy.Margin = new Thickness(0, 0, 0, 10);
		copy.HorizontalAlignment = HorizontalAlignment.Left;

		// The expander starts collapsed, so the offline request and response fields stay hidden
		// until the user opens them.
		var manual = new Expander
		{
			Header = L.T("离线激活（这台电脑不能上网时）"),
			Margin = new Thickness(0, 0, 0, 4),
			Content = new StackPanel
			{
				Margin = new Thickness(0, 8, 0, 0),
				Children =
				{
					new TextBlock
					{
						Text = L.T("把请求码和许可证密钥发给我们，收到响应码后填在下面再点“激活”。请求码与当前 Windows 用户和这台电脑绑定。"),
						TextWrapping = TextWrapping.Wrap,
						Foreground = (Brush)FindResource("MutedTextBrush")
					},
					new TextBlock { Text = L.T("请求码"), Margin = new Thickness(0, 8, 0, 0) },
					request,
					copy,
					new TextBlock { Text = L.T("响应码") },
					response
				}
			}
		};

		void Activate()
		{
			if (string.IsNullOrWhiteSpace(key.Text))
			{
				MessageWindow.Error(L.T("请输入许可证密钥"));
				return;
			}

			// The response text is passed unchanged, even when empty and the expander was never
			// opened.
			var result = LicenseManager.Register(key.Text, response.Text);
			if (!result.IsLicensed)
			{
				// The dialog stays open with the typed key intact so the user can correct it and
				// retry.
				MessageWindow.Error(L.T("激活失败：") + result.Problem);
			}
			else
			{
				MessageWindow.Info(LicenseManager.Describe(result));
				Close();
			}
		}

		var buttons = new List<Button>();
		// Uses the snapshot, so the remove button only exists if a license was present when the
		// window opened.
		if (st.IsLicensed)
		{
			buttons.Add(Ui.Secondary(L.T("移除许可证"), (_, _) =>
			{
				if (!MessageWindow.Confirm(L.T("从当前 Windows 用户移除许可证？移除后打印会重新带有试用水印，可以在另一台电脑上使用这个密钥。"))) return;
				LicenseManager.Unregister();
				Close();
			}, "RemoveLicenseButton"));
		}

		buttons.Add(Ui.Secondary(L.T("关闭"), (_, _) => Close(), isCancel: true));
		buttons.Add(Ui.Primary(L.T("激活"), (_, _) => Activate(), "ActivateButton", isDefault: true));

		var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
		actions.Children.Add(Ui.ButtonRow(buttons.ToArray()));

		var body = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
		body.Children.Add(status);
		body.Children.Add(new TextBlock
		{
			Text = L.F("每个使用批印通的 Windows 用户账户需要 1 份许可证。一次购买，{0}.x 版本内免费升级。付款后许可证密钥会发到你付款时填写的邮箱。", LicenseManager.ProductMajorVersion),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 12)
		});
		body.Children.Add(new TextBlock { Text = L.T("许可证密钥"), FontWeight = FontWeights.Bold });
		body.Children.Add(key);
		body.Children.Add(manual);
		body.Children.Add(actions);

		Content = body;

		Loaded += (_, _) =>
		{
			// Focus is set in Loaded because an element that is not yet loaded cannot take
			// keyboard focus.
			if (!st.IsLicensed) key.Focus();
		};
	}

	/// <summary>
	/// AcceptsReturn is false, so Enter does not add a line break and can reach the default
	/// Activate button. Wrapping lets long codes show in full within the fixed width.
	/// </summary>
	private static TextBox MakeCode(string id, bool readOnly = false, string text = "")
	{
		var b = new TextBox
		{
			Text = text,
			IsReadOnly = readOnly,
			MinHeight = 28,
			TextWrapping = TextWrapping.Wrap,
			AcceptsReturn = false,
			VerticalContentAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily("Consolas, Segoe UI"),
			Margin = new Thickness(0, 4, 0, 10)
		};
		AutomationProperties.SetAutomationId(b, id);
		return b;
	}
}
