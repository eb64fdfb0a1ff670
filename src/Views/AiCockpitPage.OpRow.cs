/*
 * Helpers for the AI cockpit page's operations panel. They parse per-side item lists out of a
 * regex match, draw labelled proportion bars, turn a rise percentage into a CALL or PUT side, and
 * give readable names to model features. OpRow is the model for one operations table row. The
 * small handler classes hold references to the page, and sometimes to a menu or dialog controls,
 * which their creator must fill in before the handlers are wired to events. Their click handlers
 * update page state or saved stores and then call RebuildOpsTable so the table reflects the
 * change.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Foundation;
using EvteTo.Desktop.Services;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaPath = Microsoft.UI.Xaml.Shapes.Path;
using WinColor = Windows.UI.Color;
namespace EvteTo.Desktop.Views;
public sealed partial class AiCockpitPage : Page
{
    /// <summary>
    /// Looks for nome followed by a colon inside group 2 of rx, or inside an empty string when rx
    /// failed. It captures text up to the next '|' and splits it on commas, trimming and dropping
    /// blanks. For example, with group 2 "CALL: a, b | PUT: c" and nome "CALL", the result is
    /// ["a","b"]. It returns an empty list when no section matches.
    /// </summary>
    internal static List<string> ItensDoLado(string nome,Match rx,List<string> camFavor,List<string> camContra){var m=Regex.Match(rx.Success?rx.Groups[2].Value:"",nome+":\\s*([^|]+)");if(!m.Success)return new();return m.Groups[1].Value.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).ToList();}
    /// <summary>
    /// Adds a two-row grid to card: the title on the left in the muted brush, the value on the
    /// right in semibold, and a 5-pixel bar spanning both columns below them. The bar's two star
    /// columns are sized frac and 1-frac, so frac 0.7 fills 70% with cor. Clamping to [0.001,1]
    /// keeps both widths positive, so frac 1.2 is drawn as a full bar.
    /// </summary>
    private static void Barra(StackPanel card,SolidColorBrush muted,string titulo,string valor,double frac,WinColor cor)
    {var row=new Grid{RowSpacing=4};row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});row.Children.Add(new TextBlock{Text=titulo,FontSize=11.5,Foreground=muted});var v=new TextBlock{Text=valor,FontSize=11.5,FontWeight=FontWeights.SemiBold};Grid.SetColumn(v,1);row.Children.Add(v);var barra=new Grid{Height=5,CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(WinColor.FromArgb(40,161,161,170))};barra.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Math.Clamp(frac,0.001,1),GridUnitType.Star)});barra.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(Math.Clamp(1-frac,0.001,1),GridUnitType.Star)});barra.Children.Add(new Border{CornerRadius=new CornerRadius(3),Background=new SolidColorBrush(cor)});Grid.SetRow(barra,1);Grid.SetColumnSpan(barra,2);row.Children.Add(barra);card.Children.Add(row);}

    // Predição explícita: percentual de probabilidade de alta vs queda. Acima de 50 → favorável a CALL.
    internal static string? LadoPelaAlta(double pctAlta)
    {
        // Exactly 50 gives null, meaning no side. NaN fails both comparisons and also gives null.
        if (pctAlta>50)return "CALL";
        if (pctAlta<50)return "PUT";
        return null;
    }

    // Texto humano para um feature:
    // candle_0_body → "Vela 1: corpo"; trend_3 → "Movimento 3 velas";
    // distance_support_03 → "Distância do suporte"; pair_bayes_up → "Bayes do par: alta".
    internal static string FeatureLabel(string? feature)
    {var p=(feature??"").Split('_');if(p.Length>=3&&p[0]=="candle"&&int.TryParse(p[1],out var idx)){string t;switch(string.Join("_",p.Skip(2))){case "body":t="corpo";break;case "range":t="amplitude";break;case "upper_wick":t="pavio superior";break;case "lower_wick":t="pavio inferior";break;case "gap":t="abertura";break;default:t="estrutura";break;}return $"Vela {idx + 1}: {t}";} if(p.Length==2&&p[0]=="trend")return "Movimento "+p[1]+" velas";if(feature?.StartsWith("distance_support_")==true)return "Distância do suporte";if(feature?.StartsWith("distance_resistance_")==true)return "Distância da resistência";if(feature?.StartsWith("channel_position_")==true)return "Posição entre níveis";if(feature=="pair_bayes_up")return "Bayes do par: alta";if(feature=="pair_bayes_down")return "Bayes do par: baixa";if(feature=="pair_bayes_neutral")return "Bayes do par: neutro";if(feature=="pair_csv_occurrences")return "Ocorrências históricas do par";return "Variação da amplitude";}
    private sealed class OpRow {
        public string Key { get; set; } = "";
        public string Asset { get; set; } = ""; public string Side { get; set; } = ""; public string Entrada { get; set; } = "";
        public string Time { get; set; } = ""; public string ConfLabel { get; set; } = ""; public int Conf { get; set; }
        public string Result { get; set; } = "";
        public int? CountdownSec { get; set; }
        public LiveTradeRow SourceTrade { get; set; }
        public long SortTs { get; set; }
        public List<LiveEntryCandle> EntryCandles { get; set; }
        public Dictionary<string,double> DirectionProbabilities { get; set; }
        public LiveTreeDecision LiveAlignment { get; set; }
        public int? Support { get; set; }
        public string DecisionMode { get; set; }
        // Lidos pela assinatura de mudança do feed (StartLiveOpsFeed). Id, State e RealPnl vêm da linha
        // do motor; os demais não têm fonte e ficam no padrão.
        public string Display { get; set; } = ""; public string State { get; set; } = ""; public double? RealPnl { get; set; }
        public long? Id { get; set; } public string? Outcome { get; set; } public double? SmoothedBalance { get; set; } public double GreenEnd { get; set; }
    }
    /// <summary>
    /// Holds no state, so the single shared Instance can serve every caller.
    /// </summary>
    private sealed class OpsHelpers
    {public static readonly OpsHelpers Instance=new OpsHelpers();
        /// <summary>
        /// Only these six fields feed the signature, so a change to Time, Side or Entrada alone
        /// leaves it unchanged. A null list contributes an empty segment, as in "K:WIN:72:5::3".
        /// </summary>
        internal string RowSignature(OpRow o){return $"{o.Key}:{o.Result}:{o.Conf}:{o.EntryCandles?.Count}:{o.Support}:{o.DirectionProbabilities?.Count}";}
        /// <summary>
        /// Returns (ts, price). It throws when either property is missing or is not a JSON number.
        /// </summary>
        internal (double,double) ReadTracePoint(JsonElement point){return (point.GetProperty("ts").GetDouble(),point.GetProperty("price").GetDouble());}
        /// <summary>
        /// A point is rejected when its price is non-finite or not positive, or when its timestamp
        /// is non-finite. Zero or negative timestamps pass.
        /// </summary>
        internal bool IsUnusableTracePoint((double,double) point){return !double.IsFinite(point.Item2)||point.Item2<=0||!double.IsFinite(point.Item1);}
    }
    private sealed class OpsMenuHandlers
    {public AiCockpitPage page;public Microsoft.UI.Xaml.Controls.MenuFlyout menu;
        /// <summary>
        /// Each item gets its own FilterItemHandler, which captures that item's filter. The filter
        /// is also stored in the item's Tag.
        /// </summary>
        internal void AddFilterItem(string label,string filter){var a=new FilterItemHandler{menuHandlers=this,filter=filter};var item=new MenuFlyoutItem{Text=label,Tag=a.filter};item.Click+=a.FilterItem_Click;menu.Items.Add(item);}
        /// <summary>
        /// Hides closed operations for the page's current broker filter and displayed day, then
        /// redraws the table.
        /// </summary>
        internal void HideClosed_Click(object a,Microsoft.UI.Xaml.RoutedEventArgs b){OpsHistoryStore.HideClosed(page._brokerFilter,page._displayOpsDay);page.RebuildOpsTable();}
    }
    private sealed class FilterItemHandler
    {public string filter;public AiCockpitPage.OpsMenuHandlers menuHandlers;
        /// <summary>
        /// A null filter becomes empty. Filters starting with "__" are special tokens, so they
        /// clear the search box and show a matching placeholder instead. Plain text is copied into
        /// the box, and unknown tokens fall back to "Buscar ativo". The table is rebuilt even when
        /// there is no search box.
        /// </summary>
        internal void FilterItem_Click(object a,Microsoft.UI.Xaml.RoutedEventArgs b){menuHandlers.page._opsFilter=filter ?? string.Empty;if(menuHandlers.page.OpsSearchBox!=null){if(!menuHandlers.page._opsFilter.StartsWith("__",StringComparison.Ordinal)&&menuHandlers.page._opsFilter.Length>0)menuHandlers.page.OpsSearchBox.Text=menuHandlers.page._opsFilter;else menuHandlers.page.OpsSearchBox.Text="";menuHandlers.page.OpsSearchBox.PlaceholderText=menuHandlers.page._opsFilter switch{"__WIN__"=>"Filtro: WIN","__LOSS__"=>"Filtro: LOSS","__OPEN__"=>"Filtro: abertas","" =>"Buscar ativo",_=>"Buscar ativo"};}menuHandlers.page.RebuildOpsTable();}
    }
    private sealed class BrokerLoginHandler
    {public AiCockpitPage page;public Microsoft.UI.Xaml.Controls.TextBox email;public Microsoft.UI.Xaml.Controls.PasswordBox senha;public Microsoft.UI.Xaml.Controls.TextBlock erro;
        /// <summary>
        /// When saving fails, the returned message is shown and args.Cancel keeps the dialog open
        /// so the user can correct the input.
        /// </summary>
        internal void SaveLogin_PrimaryButtonClick(Microsoft.UI.Xaml.Controls.ContentDialog a,Microsoft.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args){var (ok,msg)=LocalPrefsStore.SaveBrokerLogin(page._loginHelpBroker,email.Text,senha.Password);if(!ok){erro.Text=msg;args.Cancel=true;}}
    }
}
