using System.Collections.Generic;

namespace ObviZo.Core;

/// <summary>
/// 在宠物身上能做的手势，和各自预览的动画；帮助弹窗和角色详情页共用。
/// 每次读取都按当前语言重新取字。
/// </summary>
public static class InteractionHints
{
    public static IReadOnlyList<(string label, string desc, AnimState? state)> Items =>
    [
        Item("click", AnimState.Squish),
        Item("hits", AnimState.Hit),
        Item("hold", AnimState.Sleep),
        Item("drag", AnimState.DragLoop),
        Item("throw", AnimState.ThrowLoop),
        Item("pet", AnimState.Pet),
        Item("tickle", AnimState.Tickle),
        Item("spin", AnimState.Spin),
    ];

    private static (string label, string desc, AnimState? state) Item(string id, AnimState state) =>
        (I18n.T($"hint.{id}"), I18n.T($"hint.{id}.desc"), state);
}
