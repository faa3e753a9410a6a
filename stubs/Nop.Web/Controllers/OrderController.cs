// Stand-in for nopCommerce's admin order pages (Nop.Web.Areas.Admin.Controllers.OrderController): list, order page, mark as paid.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework;

namespace Nop.Web.Host.Controllers;

[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public class OrderController : Controller
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IOrderService _orderService;
    private readonly IEventPublisher _eventPublisher;
    private readonly INotificationService _notificationService;

    public OrderController(IRepository<Order> orderRepository, IOrderService orderService, IEventPublisher eventPublisher, INotificationService notificationService)
    {
        _orderRepository = orderRepository;
        _orderService = orderService;
        _eventPublisher = eventPublisher;
        _notificationService = notificationService;
    }

    public async Task<IActionResult> List()
    {
        ViewBag.PageTitle = "Orders";
        return View(await _orderRepository.Table.Where(order => !order.Deleted).OrderByDescending(order => order.Id).ToListAsync());
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        ViewBag.PageTitle = $"Order #{order.CustomOrderNumber}";
        ViewBag.OrderModel = new OrderModel { Id = order.Id };
        ViewBag.OrderItems = await _orderService.GetOrderItemsAsync(order.Id);
        return View(order);
    }

    /// <summary>Sets the order paid and publishes OrderPaidEvent, as nop's order processing does.</summary>
    [HttpPost]
    public async Task<IActionResult> MarkAsPaid(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        // Only the payment status, paid date and OrderPaidEvent are handled here; nop's order
        // processing also checks that the order can be marked as paid, adds an order note, updates
        // the order status and sends notifications.
        if (order.PaymentStatus != PaymentStatus.Paid)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            _notificationService.SuccessNotification("The order has been marked as paid.");
        }
        return RedirectToAction(nameof(Edit), new { id });
    }
}
