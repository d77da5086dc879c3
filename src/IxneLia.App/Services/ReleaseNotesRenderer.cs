/*
 * Turns release-note Markdown into a themed WPF FlowDocument in a single pass over its lines.
 * Render first normalizes line endings, then sorts each line into a heading, a bullet (through
 * TryBullet) or a plain paragraph. Two locals track the open root list and its one nested sublist,
 * and a blank line, heading or paragraph closes both. Bullet and paragraph text goes through
 * AddInlines, which handles bold and code spans. Font and brush lookups fall back to fixed values
 * when no application resource is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxneLia.App.Services;

/// <summary>
/// 把 Markdown（Release 说明）渲染为 FlowDocument，零依赖实现，覆盖 release notes 常用语法：
/// 标题（#/##/###）、无序/有序列表（含一层缩进嵌套）、**加粗**、`行内代码`，
/// [文本](链接) 只保留文本；颜色取自主题画刷。
/// PagePadding=0，使首行贴着卡片内边距排版。
/// </summary>
internal static class ReleaseNotesRenderer
{
    /// <summary>
    /// One to three hashes followed by whitespace; "#### x" does not match and is rendered as a
    /// plain paragraph with its hashes kept.
    /// </summary>
    private static readonly Regex HeadingPattern = new(@"^(?<hashes>#{1,3})\s+(?<text>.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Requires one to three digits, then a dot or closing parenthesis, then whitespace, so "2)
    /// Fix" matches and "1000. x" does not.
    /// </summary>
    private static readonly Regex OrderedPattern = new(@"^(?<num>\d{1,3})[\.\)]\s+(?<text>.+)$", RegexOptions.Compiled);
    /// <summary>
    /// With no unnamed groups, label is group 1, so replacing with $1 keeps only the link text:
    /// "[docs](u)" becomes "docs".
    /// </summary>
    private static readonly Regex LinkPattern = new(@"\[(?<label>[^\]]*)\]\((?<url>[^)]*)\)", RegexOptions.Compiled);
    /// <summary>
    /// Non-greedy, so "**a** and **b**" yields two bold spans instead of one span running from the
    /// first pair of asterisks to the last.
    /// </summary>
    private static readonly Regex InlinePattern = new(@"(\*\*.+?\*\*|`[^`]+`)", RegexOptions.Compiled);

    public static FlowDocument Render(string? markdown)
    {
        // PagePadding=0：让内容贴卡片内边距自然排，首行不会因为
        // WPF 默认的每边内边距而被顶下来。
        var doc = new FlowDocument
        {
            Background = Brushes.Transparent,
            PagePadding = new Thickness(0),
            FontFamily = UiFont(),
            FontSize = 12.5,
            Foreground = ThemeBrush("TextPrimaryBrush", Color.FromRgb(0xF2, 0xF2, 0xF0)),
            LineHeight = 19,
            TextAlignment = TextAlignment.Left,
            ColumnWidth = double.PositiveInfinity,
        };

        var normalized = (markdown ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        List? currentList = null;
        List? nestedList = null;

        foreach (var rawLine in normalized.Split('\n'))
        {
            var line = rawLine.TrimEnd();

            // Trailing whitespace is already trimmed, so a whitespace-only line counts as blank,
            // ends any open list, and makes the next bullet start a new one.
            if (line.Length == 0)
            {
                currentList = null;
                nestedList = null;
                continue;
            }

            // 缩进量决定嵌套层级。
            var indent = line.Length - line.TrimStart().Length;
            // 先去掉 Markdown 链接语法，只保留链接文本。
            var body = LinkPattern.Replace(line.TrimStart(), "$1");

            var heading = HeadingPattern.Match(body);
            if (heading.Success)
            {
                currentList = null;
                nestedList = null;
                var level = heading.Groups["hashes"].Value;
                // The first block gets no top margin so the document starts flush, and later
                // headings get 14 above. Size follows the hash count: 15, 13.5, or 12.5 for three
                // hashes.
                var block = new Paragraph(new Run(heading.Groups["text"].Value))
                {
                    FontSize = level.Length switch { 1 => 15, 2 => 13.5, _ => 12.5 },
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrush("GoldBrush", Color.FromRgb(0xD4, 0xAF, 0x37)),
                    Margin = new Thickness(0, doc.Blocks.Count == 0 ? 0 : 14, 0, 6),
                };
                doc.Blocks.Add(block);
                continue;
            }

            if (TryBullet(body, out var text, out var ordinal))
            {
                // Any indent of two or more characters counts as nested, and there is only one
                // nested level, so two-space and four-space items share nestedList. A single tab
                // counts as 1 and stays at root.
                var nested = indent >= 2;
                // 根列表 currentList 不随嵌套改变；缩进的子条目另建/复用 nestedList，
                // 挂在根列表最后一个条目下面。
                if (currentList is null)
                {
                    currentList = NewList(marker: TextMarkerStyle.Disc, left: 14);
                    doc.Blocks.Add(currentList);
                }

                var targetList = currentList;
                // An indented bullet with no root item before it has nothing to hang under, so it
                // goes into the root list instead.
                if (nested && currentList.ListItems.Count > 0)
                {
                    if (nestedList is null)
                    {
                        nestedList = NewList(marker: TextMarkerStyle.Circle, left: 6);
                        currentList.ListItems.Last().Blocks.Add(nestedList);
                    }

                    targetList = nestedList;
                }
                else if (!nested)
                {
                    // A root-level item resets nestedList, so the next indented run builds a new
                    // sublist under this item rather than extending the earlier one.
                    nestedList = null;
                }

                var item = new Paragraph { Margin = new Thickness(0, 1, 0, 1) };
                // Ordered items still sit in the disc-marked list; their number is drawn as a gold
                // text prefix, normalized to "N." by TryBullet.
                if (ordinal is not null)
                {
                    item.Inlines.Add(new Run(ordinal + " ")
                    {
                        Foreground = ThemeBrush("GoldBrush", Color.FromRgb(0xD4, 0xAF, 0x37)),
                    });
                }

                AddInlines(item.Inlines, text!);
                targetList.ListItems.Add(new ListItem(item));
                continue;
            }

            // Any other line is a paragraph and closes both lists, so bullets after it start a
            // fresh root list.
            currentList = null;
            nestedList = null;
            var paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
            AddInlines(paragraph.Inlines, body);
            doc.Blocks.Add(paragraph);
        }

        if (doc.Blocks.Count == 0)
        {
            var block = new Paragraph(new Run("本次更新未附说明。"))
            {
                Foreground = ThemeBrush("TextSecondaryBrush", Color.FromRgb(0x8A, 0x8A, 0x93)),
                Margin = new Thickness(0),
            };
            doc.Blocks.Add(block);
        }

        return doc;
    }

    private static bool TryBullet(string body, out string? text, out string? ordinal)
    {
        ordinal = null;

        // The pattern check binds before &&, so this needs a -, * or + marker followed by a space;
        // "**bold** text" fails on its second character and is not a bullet.
        if (body.Length >= 2 && body[0] is '-' or '*' or '+' && body[1] == ' ')
        {
            text = body.Substring(2).Trim();
            // An empty item returns false, which sends the line down the paragraph path with its
            // marker kept.
            return text.Length > 0;
        }

        var ordered = OrderedPattern.Match(body);
        if (ordered.Success)
        {
            ordinal = ordered.Groups["num"].Value + ".";
            text = ordered.Groups["text"].Value.Trim();
            return true;
        }

        text = body;
        return false;
    }

    private static void AddInlines(InlineCollection target, string text)
    {
        var position = 0;
        // Example: "a **b** `c` d" emits Run "a ", Bold "b", Run " ", a code Run "c", and then the
        // tail Run " d" after the loop. Markers without a partner never match and stay as literal
        // text.
        foreach (Match match in InlinePattern.Matches(text))
        {
            if (match.Index > position)
            {
                target.Add(new Run(text[position..match.Index]));
            }

            var token = match.Value;
            if (token.StartsWith("**", StringComparison.Ordinal) && token.Length > 4)
            {
                target.Add(new Bold(new Run(token[2..^2])));
            }
            else if (token.Length > 2 && token[0] == '`' && token[^1] == '`')
            {
                // Backtick spans switch to a monospace family and the gold accent brush, and the
                // backticks themselves are dropped.
                target.Add(new Run(token[1..^1])
                {
                    FontFamily = new FontFamily("Consolas, Courier New"),
                    Foreground = ThemeBrush("GoldBrush", Color.FromRgb(0xD4, 0xAF, 0x37)),
                });
            }
            else
            {
                target.Add(new Run(token));
            }

            position = match.Index + match.Length;
        }

        if (position < text.Length)
        {
            target.Add(new Run(text[position..]));
        }
    }

    /// <summary>
    /// 新建列表：嵌套层左缩进 6px，根列表 14px，让子项一眼能看出来。
    /// </summary>
    private static List NewList(System.Windows.TextMarkerStyle marker, double left = 14) => new()
    {
        MarkerStyle = marker,
        MarkerOffset = 4,
        Margin = new Thickness(left, 2, 0, 2),
    };

    /// <summary>
    /// Uses the app's "UiFont" resource when one is present, and otherwise a fixed family list.
    /// </summary>
    private static FontFamily UiFont()
        => Application.Current?.TryFindResource("UiFont") as FontFamily
           ?? new FontFamily("Microsoft YaHei UI, Segoe UI");

    /// <summary>
    /// 主题画刷：优先取应用资源中的画刷，找不到时回退到给定颜色。
    /// </summary>
    private static Brush ThemeBrush(string key, Color fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
