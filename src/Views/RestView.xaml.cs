using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FensaTia.Infrastructure;
using FensaTia.Models;
using FensaTia.Services;

namespace FensaTia.Views;

public partial class RestView : UserControl
{
    private readonly ObservableCollection<KeyValueRow> _headers = [];
    private readonly ObservableCollection<KeyValueRow> _params = [];
    private readonly ObservableCollection<SavedRequest> _saved;
    private string _response = "";
    private CancellationTokenSource? _sending;

    // 아직 저장하지 않은 헤더·파라미터를 임시 보관합니다. 닫기 전까지는 Send로 보내 확인하고,
    // 저장할 만하다고 느껴질 때 저장 버튼으로 모음에 남깁니다.
    private const string RowsDraftKey = "rest.rows";

    public RestView()
    {
        InitializeComponent();

        MethodBox.ItemsSource = RestClient.Methods;
        MethodBox.SelectedIndex = 0;

        // 닫았던 자리에서 온 문서라면 헤더·파라미터도 돌아와야 합니다.
        // 저장해 둔 요청이라면 모음에서 다시 여는 길이 이미 있고, 거기서는 UI 상태가 저장되지
        // 않으므로 이 복원과 부딪히지 않습니다.
        SavedRequest? draft = null;
        try
        {
            var json = Drafts.Get(RowsDraftKey);
            draft = json is null ? null
                : JsonSerializer.Deserialize<SavedRequest>(json);
        }
        catch (JsonException) { }

        // 복원은 CollectionChanged를 구독한 뒤에 해야, 여기서 채운 줄들도 변경으로 이어집니다.
        _headers.CollectionChanged += Rows_CollectionChanged;
        _params.CollectionChanged += Rows_CollectionChanged;
        // The handlers are already attached, so this runs UpdateRowState and writes the draft
        // straight back. An empty or unreadable draft leaves one blank row in each list.
        Fill(_headers, draft?.Headers ?? []);
        Fill(_params, draft?.Params ?? []);

        KvList.ItemsSource = _headers;

        SegmentedTabs.Attach(KvTabHost, KvTabs, KvTabIndicator);

        _saved = new ObservableCollection<SavedRequest>(RestStore.Load(out var loadError));
        // The saved list still opens with whatever could be read. The error is only reported.
        if (loadError is not null) Ui.Toast(loadError);
        SavedList.ItemsSource = _saved;
        UpdateSavedEmpty();
        UpdateRowState();
    }

    // 키-값 탭이 보여주는 목록입니다. 두 컬렉션은 보내기·저장·복원 때문에 따로 두고,
    // 화면에는 탭으로 하나만 내보냅니다.
    private ObservableCollection<KeyValueRow> ActiveRows => ParamsTab.IsChecked == true ? _params : _headers;

    // 새 줄마다 PropertyChanged를 이어 걸어, 줄을 고칠 때도 상태가 반영되게 합니다.
    private void Rows_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Every added row, including cloned ones from Fill, gets a handler, so edits to its key,
        // value or checkbox refresh the tab counts and the draft.
        foreach (var r in e.NewItems?.OfType<KeyValueRow>() ?? [])
            r.PropertyChanged += (_, _) => UpdateRowState();
        UpdateRowState();
    }

    // 탭에 줄 개수를 붙이고 임시 보관본을 갱신합니다. 개수는 키가 비지 않은 줄만 셉니다.
    private void UpdateRowState()
    {
        // The tabs' Checked events fire from XAML while InitializeComponent is still running. At
        // that point, controls declared later are not set yet.
        if (!IsInitialized) return;

        string Label(string name, IEnumerable<KeyValueRow> rows)
        {
            var filled = rows.Count(r => r.Key.Trim().Length != 0);
            return filled == 0 ? name : $"{name} {filled}";
        }
        HeadersTab.Content = Label("헤더", _headers);
        ParamsTab.Content = Label("파라미터", _params);
        // An empty list shows the box unchecked, because All would be true for zero rows.
        SelectAll.IsChecked = ActiveRows.Count > 0 && ActiveRows.All(r => r.Enabled);

        // The draft stores every row as it stands, blank ones included. Only saving to the list
        // drops empty rows.
        Drafts.Set(RowsDraftKey, JsonSerializer.Serialize(new SavedRequest
        {
            Headers = [.. _headers],
            Params = [.. _params],
        }));
    }

    private void KvTab_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        // The list control is pointed at the other collection, so both collections keep their own
        // rows when switching tabs.
        KvList.ItemsSource = ActiveRows;
        UpdateRowState();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var on = SelectAll.IsChecked == true;
        foreach (var r in ActiveRows) r.Enabled = on;
    }

    // 새 줄은 지금 열려 있는 탭의 맨 아래에 붙습니다.
    private void AddRow_Click(object sender, RoutedEventArgs e) => ActiveRows.Add(new KeyValueRow());

    // 어느 표의 줄이든 같은 처리로 지우고, 마지막 줄을 지우면 빈 줄 하나를 남깁니다.
    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not KeyValueRow row) return;
        // Any row not found in the headers is taken to belong to the params.
        var rows = _headers.Contains(row) ? _headers : _params;
        rows.Remove(row);
        if (rows.Count == 0) rows.Add(new KeyValueRow());
    }

    // 자주 쓰는 인증 머리글을 항목으로 뽑아 둡니다.
    private void AuthButton_Click(object sender, RoutedEventArgs e)
    {
        AuthMenu.PlacementTarget = AuthButton;
        AuthMenu.IsOpen = true;
    }

    private void AuthBearer_Click(object sender, RoutedEventArgs e) => SetHeader("Authorization", "Bearer ");
    private void AuthBasic_Click(object sender, RoutedEventArgs e) => SetHeader("Authorization", "Basic ");
    private void AuthApiKey_Click(object sender, RoutedEventArgs e) => SetHeader("X-API-Key", "");

    // 이미 있는 머리글을 고쳐 쓰고, 아직 채우지 않은 빈 줄이 있으면 그 자리를 차지합니다.
    private void SetHeader(string key, string value)
    {
        HeadersTab.IsChecked = true;

        // Priority order: a row whose trimmed key matches, ignoring case, then the last completely
        // empty row, then a new row appended at the end.
        var row = _headers.FirstOrDefault(h => h.Key.Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? _headers.LastOrDefault(h => h.Key.Length == 0 && h.Value.Length == 0)
            ?? new KeyValueRow();
        if (!_headers.Contains(row)) _headers.Add(row);
        row.Key = key;
        row.Value = value;
        row.Enabled = true;
    }

    private void MethodBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This is only a hint. The body text is still passed on whatever the method.
        BodyMeta.Text = MethodBox.SelectedItem is "GET" ? "GET 요청은 본문을 보내지 않습니다" : "";
    }

    // 주소창에서 Enter를 누르면 보냅니다. 주소창은 여러 줄을 받지 않으니 Enter가 할 일이 없고,
    // 본문 칸에서는 그대로 줄을 바꿔야 합니다.
    private async void UrlText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handling the key stops the TextBox from also acting on Enter.
        e.Handled = true;
        await SendAsync();
    }

    // 본문·머리글처럼 여러 줄을 받는 칸에도 같은 단축키로 보내게 합니다. 여기서 받으면 어느 칸에서도 통하고,
    // 칸마다 같은 처리를 두지 않아도 됩니다. Ctrl+Enter여야 하니 줄바꿈이 필요한 자리와 부딪치지 않습니다.
    private async void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // This tunnels down before the URL box's KeyDown. Marking it handled means Ctrl+Enter in
        // the URL box sends once, not twice.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        await SendAsync();
    }

    // 보내는 중에 누르면 취소입니다.
    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async Task SendAsync()
    {
        // A second send while one is running cancels it instead of starting another. This applies
        // to the button, Enter and Ctrl+Enter alike, and the running call's finally block then
        // resets the state.
        if (_sending is not null)
        {
            _sending.Cancel();
            return;
        }

        var method = MethodBox.SelectedItem as string ?? "GET";
        var raw = UrlText.Text.Trim();
        // Query rows are merged before normalising. A null result means the address is empty or
        // not accepted.
        var url = raw.Length == 0 ? null : RestClient.NormalizeUrl(RestClient.BuildUrl(raw, _params));
        if (url is null)
        {
            ShowStatus("주소를 확인해 주십시오", "DangerBrush");
            ResponseMeta.Text = "http 또는 https 주소를 입력해 주십시오";
            return;
        }

        using var cts = new CancellationTokenSource();
        _sending = cts;
        SendText.Text = "취소";

        ShowStatus("보내는 중…", "TextMutedBrush");
        ResponseMeta.Text = url.ToString();

        try
        {
            var response = await RestClient.SendAsync(method, url, _headers, BodyText.Text, cts.Token);

            var reason = $"{response.StatusCode} {response.Reason}".Trim();
            // For example, 204 gives SuccessBrush, 302 PrimaryBrush, 404 WarningBrush, and 500 or
            // any code of 500 and above DangerBrush.
            var tone = response.StatusCode switch
            {
                < 300 => "SuccessBrush",
                < 400 => "PrimaryBrush",
                < 500 => "WarningBrush",
                _ => "DangerBrush"
            };
            ShowStatus(reason, tone);
            ResponseMeta.Text = $"{response.ElapsedMs:N0}ms · {FormatSize(response.Bytes)}";
            ShowBody(response.Body);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            ShowStatus("취소했습니다", "TextMutedBrush");
            ShowBody("");
        }
        catch (OperationCanceledException)
        {
            ShowStatus("시간 초과", "DangerBrush");
            ShowBody("30초 안에 응답이 오지 않았습니다.");
        }
        catch (Exception ex)
        {
            ShowStatus("요청 실패", "DangerBrush");
            // HTTPS 인증서 오류처럼 원인이 주소가 아니라 연결 쪽에 있을 때, 안쪽 예외에만 적혀
            // 있는 이유를 같이 보여야 뭘 고쳐야 하는지 알 수 있습니다.
            ShowBody(ex.InnerException is null ? ex.Message : $"{ex.Message}\n{ex.InnerException.Message}");
        }
        finally
        {
            // This must run on every path, or the button stays on "취소" and every later send would
            // only cancel. The token source is disposed after this, when the using scope ends.
            _sending = null;
            SendText.Text = "보내기";
        }
    }

    private void ShowStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        StatusChip.Visibility = Visibility.Visible;
    }

    // 응답이 수십 MB라도 TextBox에 그대로 넣으면 창이 멈춥니다. 표시만 잘라 두고 복사는
    // _response의 전체 본문으로 하며, 잘린 사실은 본문 아래에 적어 둡니다.
    private const int ShowLimit = RestClient.MaxShownChars;

    private void ShowBody(string body)
    {
        _response = body;
        // For example, a 1,200,000-character body shows its first 1,000,000 characters plus the
        // note, while _response keeps all 1,200,000 for copying.
        ResponseText.Text = body.Length <= ShowLimit
            ? body
            : body[..ShowLimit] + $"\n\n… 앞 {ShowLimit:N0}자만 표시합니다. 복사하면 전체가 복사됩니다.";
    }

    /// <summary>
    /// For example, 512 gives "512B", 1536 gives "1.5KB" and 1048576 gives "1MB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes}B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#}KB",
        _ => $"{bytes / 1024.0 / 1024:0.#}MB"
    };

    private void CopyResponse_Click(object sender, RoutedEventArgs e) => Ui.Copy(_response);

    // 지금 편집 중인 요청을 모음에 남깁니다. 같은 메서드·주소로 다시 저장하면 새로 만들지 않고
    // 그 줄을 고쳐, 같은 요청이 목록에 두 번 쌓이지 않게 합니다.
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var url = UrlText.Text.Trim();
        if (url.Length == 0)
        {
            Ui.Toast("저장할 주소를 먼저 입력해 주십시오");
            return;
        }

        var method = MethodBox.SelectedItem as string ?? "GET";
        var snapshot = new SavedRequest
        {
            Name = NameFor(url),
            Method = method,
            Url = url,
            Headers = _headers.Where(h => h.Key.Length > 0 || h.Value.Length > 0).Select(h => h.Clone()).ToList(),
            Params = _params.Where(p => p.Key.Length > 0 || p.Value.Length > 0).Select(p => p.Clone()).ToList(),
            Body = BodyText.Text
        };

        // A match needs the same method and the exact trimmed URL text. A replaced request keeps
        // its place in the list, while a new one goes to the top.
        var existing = _saved.ToList().FindIndex(s => s.Method == method && s.Url == url);
        if (existing >= 0) _saved[existing] = snapshot;
        else _saved.Insert(0, snapshot);

        // The snapshot is selected only on screen. The editing rows stay separate objects because
        // the snapshot holds clones.
        SavedList.SelectedItem = snapshot;
        UpdateSavedEmpty();

        // 파일에 쓰지 못했는데 저장됐다고 말하면, 닫는 순간 사라지는데도 사용자는 모릅니다.
        Ui.Toast(RestStore.Save(_saved)
            ? existing >= 0 ? "저장한 요청을 수정했습니다" : "요청을 저장했습니다"
            : "요청을 저장하지 못했습니다");
    }

    // 요청을 구분할 짧은 이름입니다. 주소에서 스킴과 쿼리·조각을 뗀 부분을 씁니다.
    internal static string NameFor(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        var rest = scheme >= 0 ? url[(scheme + 3)..] : url;
        var cut = rest.IndexOfAny(['?', '#']);
        if (cut >= 0) rest = rest[..cut];
        rest = rest.TrimEnd('/');
        return rest.Length > 0 ? rest : url;
    }

    private void SavedItem_Click(object sender, MouseButtonEventArgs e)
    {
        // 삭제 버튼을 누른 경우에는 요청을 불러오지 않고 삭제는 버튼에 맡깁니다.
        if (IsInsideButton(e.OriginalSource as DependencyObject)) return;

        if ((sender as ListBoxItem)?.DataContext is not SavedRequest saved) return;
        // A stored method that is not in the list loads as GET rather than leaving the box empty.
        MethodBox.SelectedItem = RestClient.Methods.Contains(saved.Method) ? saved.Method : "GET";
        UrlText.Text = saved.Url;
        BodyText.Text = saved.Body;
        Fill(_headers, saved.Headers);
        Fill(_params, saved.Params);
    }

    private static void Fill(ObservableCollection<KeyValueRow> target, IEnumerable<KeyValueRow> rows)
    {
        // Rows are cloned, so editing the table never changes the saved request or the draft it
        // came from. The list always ends with at least one row.
        target.Clear();
        foreach (var row in rows) target.Add(row.Clone());
        if (target.Count == 0) target.Add(new KeyValueRow());
    }

    private static bool IsInsideButton(DependencyObject? source)
    {
        // The walk stops at the item container, so only buttons inside this item count. Non-visual
        // elements such as text runs have no visual parent, so the logical parent is used for
        // them.
        while (source is not null and not ListBoxItem)
        {
            if (source is ButtonBase) return true;
            source = source is Visual
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    private void DeleteSaved_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SavedRequest request) return;
        _saved.Remove(request);
        UpdateSavedEmpty();
        if (!RestStore.Save(_saved)) Ui.Toast("목록을 저장하지 못했습니다");
    }

    private void UpdateSavedEmpty() =>
        SavedEmpty.Visibility = _saved.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
