/*
 * Abstracts smart-card reader access: listing readers, connecting to one, exchanging byte commands
 * and opening transactions.
 */
namespace ZalreVo.Windows;

internal interface IPcscTransport : IDisposable
{
    IReadOnlyList<ReaderDescriptor> ListReaders();
    IPcscCard? Connect(string readerId);
}

internal interface IPcscCard : IDisposable
{
    string ReaderId { get; }
    byte[] Atr { get; }
    byte[] Transmit(byte[] command);
    IDisposable BeginTransaction();
}
