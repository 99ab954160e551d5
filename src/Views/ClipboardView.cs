using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views
{
    public partial class ClipboardView : UserControl
    {
        public ClipboardView()
        {
            InitializeComponent();
            // The list shows the shared history collection directly, so adds and removes from any
            // place appear here without copying.
            ClipList.ItemsSource = ClipboardHistory.Items;
            // 새 복사가 들어오거나 전체 삭제되면 개수와 빈 안내를 맞춥니다.
            ClipboardHistory.Items.CollectionChanged += Items_CollectionChanged;
            // 다른 화면을 보던 중에도 시각이 어긋나지 않도록, 돌아올 때 다시 계산합니다.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    foreach (ClipboardItem item in ClipboardHistory.Items)
                    {
                        // Meta holds a relative time, so it is recomputed for every item
                        // whenever the view becomes visible again.
                        item.RefreshMeta();
                    }
                    ShowSelected();
                }
            };
            UpdateState();
        }

        private ClipboardItem? Selected => ClipList.SelectedItem as ClipboardItem;

        private void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateState();
        }

        private void UpdateState()
        {
            int count = ClipboardHistory.Items.Count;
            // For an empty history the count is blank and the empty-state text is shown instead.
            CountText.Text = count > 0 ? $"{count}개" : "";
            EmptyText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Removing the selected item clears the selection, so the detail pane and copy button
            // are refreshed on each collection change.
            ShowSelected();
        }

        private void ClipList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSelected();
        }

        private void ShowSelected()
        {
            ClipboardItem? item = Selected;
            DetailText.Text = item?.Text ?? "";
            DetailMeta.Text = item?.Meta ?? "";
            CopyButton.IsEnabled = item != null;
        }

        private void ClipItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 스타일의 이벤트 설정기로 연결되어, 더블클릭한 보관함 항목을 다시 복사합니다.
            if ((sender as ListBoxItem)?.DataContext is ClipboardItem item)
            {
                Ui.Copy(item.Text);
            }
        }

        private void ClipList_KeyDown(object sender, KeyEventArgs e)
        {
            ClipboardItem? item = Selected;
            if (item == null)
            {
                return;
            }
            // Enter는 원문 글자를 복사하고, Delete는 그 항목만 보관함에서 제거합니다.
            if (e.Key == Key.Enter)
            {
                Ui.Copy(item.Text);
            }
            else if (e.Key == Key.Delete)
            {
                ClipboardHistory.Remove(item);
            }
            else
            {
                // Other keys return without setting Handled so the list keeps its normal
                // navigation.
                return;
            }
            e.Handled = true;
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, Ui.Copy gets null; the copy button is disabled in that case
            // by ShowSelected.
            Ui.Copy(Selected?.Text);
        }

        private void CopyItem_Click(object sender, RoutedEventArgs e)
        {
            // 각 항목 칸의 복사 단추가 속한 항목의 글자를 클립보드로 보냅니다.
            if ((sender as FrameworkElement)?.DataContext is ClipboardItem item)
            {
                Ui.Copy(item.Text);
            }
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            // 각 항목 칸의 삭제 단추에 들어 있는 그 항목을 제거합니다. 선택과는 무관합니다.
            if ((sender as FrameworkElement)?.DataContext is ClipboardItem item)
            {
                ClipboardHistory.Remove(item);
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            ClipboardHistory.Clear();
        }
    }
}
