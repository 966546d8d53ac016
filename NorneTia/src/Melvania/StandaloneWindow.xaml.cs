/*
 * Dialog code that lets the user pick a loan end date on a calendar and returns it through
 * ExpireDate. The constructor builds the controls, sets a default one-year term from today, and
 * then hooks Esc to hide the window. OK checks the selection, stores the end of the chosen day and
 * closes with DialogResult true. Cancel closes with false and leaves ExpireDate unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonUtil;

namespace Melvania;

/// <summary>
/// StandaloneWindow.xaml の相互作用ロジック
/// </summary>
public partial class StandaloneWindow
{
	/// <summary>
	/// 貸出期限
	/// </summary>
	public DateTime ExpireDate { get; private set; }

	/// <summary>
	/// コンストラクタ
	/// </summary>
	public StandaloneWindow()
	{
		InitializeComponent();

		// Must come after InitializeComponent, because SetTerm writes to calDate, lblStart and
		// lblEnd, which exist only once it has run.
		SetTerm();

		PreviewKeyDown += OnPreviewKeyDown;
	}

	/// <summary>
	/// 貸出期間を設定します。
	/// </summary>
	private void SetTerm()
	{
		var now = DateTimeUtil.LocalNow();
		var start = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, 0, now.Kind);
		// Adds one year and subtracts one second, giving 23:59:59 on the day before the one-year
		// anniversary of today.
		var end = start.AddYears(1).AddSeconds(-1);

		calDate.SelectedDate = end;
		lblStart.Text = start.ToString("d", CultureInfo.InvariantCulture);
		lblEnd.Text = end.ToString("d", CultureInfo.InvariantCulture);
		// Days before today cannot be picked.
		calDate.DisplayDateStart = start;
		calDate.IsTodayHighlighted = true;
		calDate.SelectionMode = CalendarSelectionMode.SingleDate;
	}

	/// <summary>
	/// Escキーでウィンドウを非表示にします。
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Visibility = Visibility.Hidden;
		}
	}

	/// <summary>
	/// 途中離脱する時にWindowを閉じる場合、このメソッドを手動で呼び出す必要があります。
	/// </summary>
	public void Destroy()
	{
		if (Dispatcher.CheckAccess())
		{
			Application.Current.Shutdown();
		}
		else
		{
			// Shutdown has to run on the window's dispatcher thread, so other threads hand it over
			// with Invoke, which waits until it finishes.
			Dispatcher.Invoke(() => { Application.Current.Shutdown(); });
		}
	}

	/// <summary>
	/// OKクリック
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void Ok_OnClick(object sender, RoutedEventArgs e)
	{
		if (!calDate.SelectedDate.HasValue)
		{
			MessageBox.Show(Properties.Resources.MessagePleaseSelectDate, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);

			return;
		}

		var now = calDate.SelectedDate!.Value;
		// Stores 23:59:59.999 on the chosen day and keeps its Kind, so the loan lasts through that
		// whole day.
		var end = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59, 999, now.Kind);
		// Compares the chosen day's midnight with the current time one month ahead. Picking
		// exactly that day gives no notice, but the day after does. The notice does not stop the
		// date from being accepted.
		if (calDate.SelectedDate!.Value > DateTimeUtil.LocalNow().AddMonths(1))
		{
			MessageBox.Show(Properties.Resources.MessageConfirmLongTermLoan, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		ExpireDate = end;
		DialogResult = true;
		Close();
	}

	/// <summary>
	/// キャンセルクリック
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void Cancel_OnClick(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}

	/// <summary>
	/// カレンダー選択日アップデート
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void CalDate_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
	{
		// Releases the mouse capture that the calendar keeps after a date click, so the first
		// click on OK or Cancel is not lost.
		Mouse.Capture(null);

		var end = calDate.SelectedDate;
		if (end != null)
		{
			lblEnd.Text = end.Value.ToString("d", CultureInfo.InvariantCulture);
		}
	}
}
