using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;

namespace QuadDraw
{
    public partial class QuadraMAX
    {
        #region Structure and Enumeration, Constant Definitions
        /// <summary>
        /// Transfer ticket availability 
        /// </summary>
        private ushort interruptTicketNumber = 0;
        private ushort interruptTicketService = 0;

        // these are used to get system notifications when a USB device is connected or removed
        private const string DeviceInterfaceGuid = @"{2f869984-bc77-4b37-900b-37070a40f2f5}";

        // Handle to the device. Abstracts access to the physical interface to the USB device.
        // Returned by CreateFile, which is called by GetDeviceHandle.
        private Microsoft.Win32.SafeHandles.SafeFileHandle _deviceHandle;

        // Notification handle
        // Returned by RegisterForDeviceNotifications and required for UnregisterDeviceNotification.
        private IntPtr _deviceNotificationHandle;

        private bool Ready;

        private WinUsbCommunications.SafeWinUsbHandle _winUsbHandle;

        string PNPDeviceID;

        // Serial number of the USB device
        private string serialNumber;

        private SystemStatus sysStatus;
        private SystemInfo sysInfo;
        private List<QuadraMAXResponse> lastResponseQueue;
        private List<QuadraMAXRequest> requestQueue;

        private int tokenCounter;

        QMPort Port1;
        QMPort Port2;
        QMPort Port3;
        QMPort Port4;
        public QMPort[] Ports;

        List<ADCPoint> AutoPoints;
        ADCPoint[] WatchPoints;

        CalibrationValues calValues;

        /// <summary>
        /// Controller on/off variables
        /// </summary>
        private bool isInitialized = false;
        private bool needsCalibration = false;

        System.Threading.ReaderWriterLockSlim adcLock;

        #endregion Structure and Enumeration, Constant Definitions


        /// <summary>
        /// Retrieve bulk data via USB
        /// Continuously loops and must be run in a separate thread using a System.Threading.Task
        /// </summary>
        /// <remarks>
        /// </remarks>
        public async Task ReceiveEP1BulkData(CancellationToken ct)
        {            
            try
            {
                bool success = false;
                if (Ready)
                {
                    UInt32 bytesRead = 0;
                    UInt32 bytesToRead = Convert.ToUInt32(BulkBufferSize);

                    if (rxBuffer == null) throw new ArgumentNullException("rxBuffer");
                    //read it in another thread
                    await Task.Run(() =>
                    {
                        _myWinUsbCommunications.ReceiveDataViaBulkTransfer(_winUsbHandle, _myQMInfo, bytesToRead, ref rxBuffer, ref bytesRead, ref success);
                    }, ct);

                    if (success)
                    {
                        failToReadCount = 0;
                        #region Process  Data
                        int adcLength = 0;
                        int adcLengthNoHeader = 0;
                        byte[] timeStamp = new byte[0];
                        int startOfWatchDataIndex = 0;
                        int numberOfPreSamples = 0;
                        int status = -1;
                        uint uniquetoken = 0;
                        int dataLength = 0;
                        byte[] data = new byte[0];

                        //Do we have some watch data from a previous block that needs to be put together?
                        if (watchDataReceiving && (bytesRead == 92 || bytesRead ==26))
                        {
                            ushort dataNum = BitConverter.ToUInt16(watchData, 4);
                            Console.WriteLine("-------WARNING!!!!!! "+ dataNum.ToString()+ " Out of order packet. This will be skipped");
                            outOfOrderMessage = true;
                            watchDataReceiving = false;
                        }
                        // Only reads of other lengths are treated as continuations, so the 92 and
                        // 26 byte test inside this branch can never be true.
                        if (watchDataReceiving && (bytesRead != 92 && bytesRead != 26))
                        {
                            //Continue to bytes received to the watchData array
                            Array.Copy(rxBuffer, 0, watchData, watchDataNextDataIndex, bytesRead);
                            watchDataNextDataIndex += bytesRead;

                            if (bytesRead == 92 || bytesRead == 26)
                            {
                                Console.WriteLine("-------WARNING!!!!!! Possible Data Loss due to out-of-order watch data reception");
                            }
                            //Is the total package fully received?
                            if (watchDataNextDataIndex >= watchDataTotalBytes) 
                            {
                                //the received buffer becomes a new buffer of the full ADC data
                                Array.Copy(watchData, 0, rxBuffer, 0, watchDataTotalBytes);
                                bytesRead = watchDataTotalBytes;
                                watchDataReceiving = false;
                                watchDataTotalBytes = 0;
                                watchDataNextDataIndex = 0;
                            }
                        }


                        if (!watchDataReceiving)
                        {

                            // A continued watch transfer has been stitched back into rxBuffer by
                            // this point, so the first byte is the request type of the assembled
                            // packet.
                            switch ((RequestType)rxBuffer[0])
                            {
                                #region ADC Sample Data Request
                                // Get ADC Sample data
                                // Gets continuous samples at a specific sample rate
                                case RequestType.GET_ADC_DATA:
                                    // The length field at offset 8 counts sample bytes only; the
                                    // added 8 covers the pnum, plen and lnum header that
                                    // AddAutoData reads from adcData.
                                    adcLength = 8 + BitConverter.ToInt32(rxBuffer, 8);

                                    //check that adcLength is right
                                    if (adcLength >= 8 && adcLength < rxBuffer.Length - 2)
                                    {
                                        // Copying starts at offset 4, so adcData begins with the
                                        // packing header that AddAutoData parses from index 0.
                                        Array.Copy(rxBuffer, 4, adcData, 0, adcLength);
                                        // Byte 1 is a port activity mask: bits 0-3 are ports 1-4
                                        // and bit 4 is the system side.
                                        bool p1 = ((rxBuffer[1] & 1) > 0);
                                        bool p2 = ((rxBuffer[1] & 2) > 0);
                                        bool p3 = ((rxBuffer[1] & 4) > 0);
                                        bool p4 = ((rxBuffer[1] & 8) > 0);
                                        bool sys = ((rxBuffer[1] & 16) > 0);

                                        // Temperature is a 10-bit value: the low two bits of byte
                                        // 3 are the high bits and byte 2 is the low byte, in steps
                                        // of 0.125. For example 0x01 and 0x40 give 320 * 0.125 =
                                        // 40.0.
                                        float temperature = (float)(((((rxBuffer[3] & 0x3) << 8) + rxBuffer[2]) * 0.125));
                                        
                                        SysStatus.temperature = temperature;

                                        //Set interrupts for active ports
                                        SetPortInterrupts(p1, p2, p3, p4, sys);

                                        if (IsInitialized)
                                        {
                                            AddAutoData(adcData);
                                        }
                                    }
                                    break;
                                #endregion
                                #region Watch data Request
                                case RequestType.GET_WATCH_DATA:
                                    status = BitConverter.ToInt32(rxBuffer, 17);
                                    timeStamp = new byte[10];
                                    Array.Copy(rxBuffer, 7, timeStamp, 0, 10);

                                    // The start index counts 16-byte units and marks where the
                                    // circular sample data begins inside the payload at offset 38.
                                    startOfWatchDataIndex = BitConverter.ToInt16(rxBuffer, 32);

                                    numberOfPreSamples = BitConverter.ToInt16(rxBuffer, 30);

                                    uniquetoken = BitConverter.ToUInt32(rxBuffer, 21);

                                    adcLengthNoHeader = BitConverter.ToInt32(rxBuffer, 34);
                                    // The 13 added bytes are the watch header that AddWatchData
                                    // reads: flags, lnum, timeoffset and the point counts.
                                    adcLength = (13 + adcLengthNoHeader);

                                    if (adcLengthNoHeader >= 0 && adcLength < rxBuffer.Length - 25)
                                    {
                                        // A short read means the packet spans several bulk reads.
                                        // The first piece is stored and the total expected size is
                                        // recorded so that later reads can be appended.
                                        if(bytesRead < adcLength + 25)
                                        {
                                            //there are more packets coming in and this will be removed before the 
                                            //next packet makes it here.  Sometimes this causes the response number
                                            //and adc*Data to get complete out of sync for a while (usually chunks of 5000
                                            //points at a time... then gets realigned.  This occurs especially at higher 
                                            //sample rates.
                                            Array.Copy(rxBuffer, 0, watchData, 0, bytesRead);
                                            watchDataNextDataIndex = bytesRead;
                                            watchDataReceiving = true;
                                            watchDataTotalBytes = (uint)(adcLength + 25);
                                        }
                                        else if (startOfWatchDataIndex >= 0 && startOfWatchDataIndex * 16 <= adcLengthNoHeader) //its a complete packet - put together data buffer and process sample values
                                        {
                                            Array.Copy(rxBuffer, 25, watchData, 0, 13);
                                            int bytesToCopy = adcLengthNoHeader - (startOfWatchDataIndex * 16);
                                            Array.Copy(rxBuffer, 38 + (startOfWatchDataIndex * 16), watchData, 13, bytesToCopy);
                                            Array.Copy(rxBuffer, 38, watchData, 13 + bytesToCopy, adcLengthNoHeader - bytesToCopy);

                                            lock (LastRequestLock)
                                            {
                                                ushort dataNum = BitConverter.ToUInt16(rxBuffer, 4);
                                                TimeStamp time = new TimeStamp(timeStamp);
                                                // The low nibble of byte 3 is the response number
                                                // and the high nibble is passed as the second count
                                                // to the response.
                                                ushort responseNum = (ushort)(rxBuffer[3] & 0x0F);
                                                byte fromTrigger = rxBuffer[6];
                                                LastResponse = new QuadraMAXResponse((Requests)rxBuffer[1], rxBuffer[2],
                                                    (ushort)(rxBuffer[3] & 0x0F), (ushort)(rxBuffer[3] >> 4),
                                                    timeStamp, status, uniquetoken, dataNum, true, fromTrigger, null, 0);
                                                // A trigger timeout still carries samples, so it is
                                                // plotted as well as logged. Any other status drops
                                                // the data.
                                                if (status == (int)StatusCode.STATUSOK || (short)status == (short)TriggerFlags.WATCHDATA_TIMEDOUT)
                                                {
                                                    if ((short)status == (short)TriggerFlags.WATCHDATA_TIMEDOUT)
                                                    {
                                                        //Errors on the Unit will come back to the host as trigger time outs
                                                        //Showing up in the LastResponse function, we should display this
                                                        Console.WriteLine("Watch Data Timed out waiting for transition QM#:" + QMIndex.ToString() 
                                                            + " DataNum:" + dataNum.ToString()
                                                            + " Request:" + rxBuffer[1].ToString("X2"));
                                                    }
                                                    AddWatchData(dataNum, responseNum, watchData, time);
                                                } else Console.Out.WriteLine("Watch Data Response " + dataNum.ToString() + " status: " + status.ToString());
                                            }//end lock
                                        }
                                    }
                                    break;
                                #endregion
                                #region Control Transfer Request Responses

                                case RequestType.CONTROL_TRANSFER:
                                    // The status is truncated to 16 bits so that negative codes
                                    // keep their sign when compared with StatusCode.
                                    status = (short)BitConverter.ToInt32(rxBuffer, 14);
                                    timeStamp = new byte[10];
                                    Array.Copy(rxBuffer, 4, timeStamp, 0, 10);

                                    uniquetoken = BitConverter.ToUInt32(rxBuffer, 18);

                                    dataLength = BitConverter.ToInt32(rxBuffer, 22);

                                    // A negative length or a length that runs past the buffer
                                    // drops the response. Without this check, the allocation and
                                    // copy below would throw.
                                    if (dataLength < 0 || dataLength > rxBuffer.Length - 26)
                                    {
                                        break;
                                    }

                                    data = new byte[dataLength];
                                    Array.Copy(rxBuffer, 26, data, 0, dataLength);
                                    lock (LastRequestLock)
                                    {
                                        LastResponse = new QuadraMAXResponse((Requests)rxBuffer[1], rxBuffer[2],
                                                (ushort)(rxBuffer[3] & 0x0F), (ushort)(rxBuffer[3] >> 4),
                                                timeStamp, status, uniquetoken, 0, false, 0, data, dataLength);
                                    }

                                    break;
                                #endregion
                                #region CableResults Received
                                case RequestType.CABLE_TEST_RESULTS:
                                    // The copy starts at offset 1 with a 48-byte fixed part, so
                                    // the result length field at offset 45 lies inside that fixed
                                    // part.
                                    adcLength = BitConverter.ToInt32(rxBuffer, 45);
                                    if (adcLength >= 0 && adcLength < rxBuffer.Length - 49)
                                    {
                                        byte[] epcResponse = new byte[48 + adcLength];
                                        Array.Copy(rxBuffer, 1, epcResponse, 0, 48 + adcLength);
                                        QMController.CableTests.SaveResult(epcResponse);
                                        QDView.DisplayResults(QMController.CableTests.LastTestResult.ToString(), true, false, false);
                                    }
                                    break;
                                #endregion
                                #region SinkTestResults Responses
                                case RequestType.SINK_TEST_RESULTS:
                                    adcLength = BitConverter.ToInt32(rxBuffer, 45);
                                    if (adcLength >= 0 && adcLength < rxBuffer.Length - 49)
                                    {
                                        byte[] snkResponse = new byte[48 + adcLength];
                                        Array.Copy(rxBuffer, 1, snkResponse, 0, 48 + adcLength);
                                        QMController.SinkTests.SaveResult(snkResponse);
                                        QDView.DisplayResults(QMController.SinkTests.LastTestResult.ToString(), true, false, false);
                                    }
                                    break;
                                    #endregion
                            }//end switch
                        }//!watchDataReceiving

                        // Setting watchDataReceiving again after the switch makes the next read
                        // continue the skipped block instead of being parsed as a new packet,
                        // which would otherwise repeat the skip endlessly.
                        if (outOfOrderMessage)  //this is here because then the repeat of the block does not creat an endless loop
                        {
                            watchDataReceiving = true;
                            outOfOrderMessage = false;
                        }

                        #endregion
                    }
                    else
                    {
                        QDView.DisplayResults("The attempt to read QuadraMAX data has failed.\n", true, false, false);
                        failToReadCount++;
                        await Task.Delay(50);
                        // About 16 failed reads, each with a 50 ms pause, end the loop by
                        // cancelling. Cancellation is rethrown, while other exceptions are only
                        // displayed.
                        if (failToReadCount > 15)
                        {
                            throw new OperationCanceledException("Failed to read QuadraMAX data.");                           
                        }
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                throw oce;
            }
            catch (Exception ex)
            {
                QDView.DisplayException(ex);
            }
        }


        #region Control Transfers
        /// <summary>
        /// Add data to the AutoPoints list from packed byte array adcdata
        /// Each point contains 4 components (1 current, 3 voltage) with ushort precision.
        /// A maximum of 4008 data points are sent from the low level driver.
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="adcdata">Packed byte array of ushort data points.</param>
        public void AddAutoData(byte[] adcdata)
        {
            //number of points in packing
            int pnum = 0;
            //Length of each point set
            int plen = 0;
            //Length of total array excluding header
            int lnum = 0;

            try
            {
                // A header that is too short for these reads leaves every count at zero, so no
                // points are added.
                pnum = BitConverter.ToInt16(adcdata, 0);
                plen = BitConverter.ToInt16(adcdata, 2);
                lnum = BitConverter.ToInt32(adcdata, 4);
            }
            catch
            {

                pnum = lnum = plen = 0;
            }
            ushort[] data = new ushort[8];
            // If the point count disagrees with the byte length, the byte length wins at 16 bytes
            // per point. For example, lnum 320 gives 20 points.
            if (pnum * 16 != lnum) pnum = lnum / 16;

            TimeStamp start = new TimeStamp(0, 0, 0, 0, 0);


            try
            {
                // The upgradeable read lock lets the trim and last-time lookup happen before the
                // write lock is taken. Only one thread can hold the upgradeable lock, so the later
                // upgrade cannot deadlock.
                adcLock.EnterUpgradeableReadLock();
                try
                {
                    //clear last chunk of data if it has 2 chunks
                    if (AutoPoints.Count > 2)
                        AutoPoints.RemoveRange(0, AutoPoints.Count - 1);
                    if (AutoPoints.Count > 0)
                        start = AutoPoints.Last().Time.AddUSeconds(plen * 1000);

                    adcLock.EnterWriteLock();
                    try
                    {
                        for (int i = 0; i < pnum; i++)
                        {
                            //Fill ushort array with adcdata
                            for (int j = 0; j < data.Length; j++)
                            {
                                // Each point takes 16 bytes, read as eight ushorts, after the
                                // 8-byte header.
                                data[j] = BitConverter.ToUInt16(adcdata, 8 + i * 16 + j * 2);
                            }

                            ADCPoint adc = new ADCPoint(this, data, start, 0);

                            if (IsInitialized)
                            {
                                AutoPoints.Add(adc);
                                QMController.AddAutoData(adc);
                            }

                start = start.AddUSeconds(plen * 1000);
                        }
                    }
                    finally
                    {
                        adcLock.ExitWriteLock();
                    }
                }
                finally
                {
                    adcLock.ExitUpgradeableReadLock();
                }
            }
            catch (ObjectDisposedException)
            {
                //Object has been destroyed, so don't bother re-initializing it.
                //This will be hit if the device is disconnected or not ready.
            }
        }

        /// <summary>
        /// Add a watch data point to the class from packed byte array adcdata
        /// Each point contains 1 or more components (current and/or voltage) with ushort precision.
        /// A maximum of 590 data points are sent from the low level driver.
        /// </summary>
        /// <remarks>
        /// Analyzes the first byte of adcdata to determine which current/voltage values
        /// are included in the data.
        ///     0x01 - current 1
        ///     0x02 - voltage 1
        ///     0x04 - current 2
        ///     0x08 - voltage 2
        ///     0x10 - voltage 3
        /// </remarks>
        /// <param name="adcdata">Packed byte array of ushort data points.</param>
        public void AddWatchData(ushort dataNum, ushort rNum, byte[] adcdata, TimeStamp timestamp)
        {
            byte flags = adcdata[0];
            uint lnum = BitConverter.ToUInt16(adcdata, 1);
            ushort timeoffset = BitConverter.ToUInt16(adcdata, 3);
            int preTriggerPoints = BitConverter.ToInt32(adcdata, 5);
            int postTriggerPoints = BitConverter.ToInt32(adcdata, 7);
            int totalPts = BitConverter.ToInt32(adcdata, 9);


            // The flags from the header are overridden, so all five channel bits are always
            // treated as set.
            flags = 0x1F;

            //lnum, number of complete packets received from the server
            //flags tells the type of data in the watch data and how many points of data are found in
            //each packet of watch data.  
            // 0x01 = current1, 0x02 = voltage1, 0x04 = current2, 0x08 = voltage2, 0x10 = voltage3

            //For ports 1 and 2 there are 4 possible Values while for the system side there are 5.  
            //Port1 and Port2 have voltage and amperage controlled by software.  And system AMPs are not 
            //controlled.  Here we determine how many points of data to ultimately show based on the
            //flags setting.
            int chNum = 0;   
            chNum += ((flags & 1) > 0 ? 1 : 0); //only use the port 1 values voltage and current
            chNum += ((flags & 2) > 0 ? 1 : 0);
            chNum += ((flags & 4) > 0 ? 1 : 0); //only use the port 2 values voltage and current
            chNum += ((flags & 8) > 0 ? 1 : 0);
            //System side voltage and current will show up together
            chNum += ((flags & 16) > 0 ? (((flags & 1) > 0 ? 1 : 0) + ((flags & 2) > 0 ? 1 : 0) + ((flags & 4) > 0 ? 1 : 0) + ((flags & 8) > 0 ? 1 : 0)) : 0);

            //We can now specify our data array.
            ushort[] data = new ushort[chNum];

            //timeoffset comes from the host during the watch transfer request
            if ((long)lnum * chNum > totalPts) lnum = (uint)totalPts / (uint)chNum;

            WatchPoints = new ADCPoint[(int)lnum];
            adcLock.EnterWriteLock();
            try
            {

                for (int i = 0; i < lnum; i++)
                {
                    //Fill ushort array with adcdata
                    for (int j = 0; j < data.Length; j++)
                    {
                        // Points are packed chNum ushorts apiece after the 13-byte header.
                        data[j] = BitConverter.ToUInt16(adcdata, 13 + i * chNum * 2 + j * 2); //13 here represents the 13 bytes of header
                    }

                    ADCPoint adc = new ADCPoint(this, data, timestamp, flags);
                    WatchPoints[i] = adc;

                    // Each point is timeoffset µs after the previous one, starting from the packet
                    // timestamp.
                    timestamp = timestamp.AddUSeconds(timeoffset);
                }

                QMController.AddWatchData(dataNum, QMIndex, rNum, WatchPoints, timeoffset, flags);
            }
            finally
            {
                adcLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stores control transfer request sent by MCU in QuadDraw queue
        /// handles the ticket service and number
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="qm_request">Info for sending QuadraMAX request</param>
        /// <param name="forInterrupt">Send request for interrupt queue?</param>
        /// <param name="request">Request</param>
        /// <param name="value">Value for USB Vendor code</param>
        /// <param name="index">Index for USB Vendor code</param>
        /// <param name="buffer">Data for USB Vendor code</param>
        /// <param name="xfer">Returned data object.</param>
        private bool Store_CTRequest(QuadraMAXRequest qm_request, bool forInterrupt, 
            Requests request, ushort value, ushort index, byte[] buffer, ref QM_ControlTransfer xfer)
        {
            bool stored = true;
            uint bytesReturned = 0;
            ushort length = 0;

            // For GetStatus the device decides the size, so only the index picks the expected
            // length: 7 bytes for index 0 and 40 bytes otherwise.
            if (request == Requests.GetStatus) //special case of GetStatus - doesn't need to send length (determined on MCU)
            {
                if (index == 0) length = 7;
                else length = 40;
            }
            else if (request == Requests.UpdatePDControllerFW || request == Requests.SendGeneralMessage
              || request == Requests.Calibrate)                                              //need to send length
            {
                length = (buffer == null) ? (ushort)0 : (ushort)buffer.Length;
            }
            else length = ReqLength[request];

            lock (QueueLock)
            {
                //Interaction with the device needs to be in order to ensure the correctness of
                //the data going back and forth.  We've created a queue for this purpose within the
                //QuadraMAX class.  We also need to ensure that all of the QuadraMAX boxes
                //connected on the chain stay in sync.  

                //clear all the buffers when request==initialize

                if (request == Requests.Initialize)
                {
                    // An Initialize request skips every ticket already queued before this one
                    // takes its own ticket, so this request is served next.
                    Initialize_CTRequests();
                }

                if (forInterrupt)
                {
                    xfer = new QM_ControlTransfer(qm_request, (byte)ReqType[request], request, value, index,
                    length, buffer, interruptTicketNumber);
                    getInterruptQueue.Add(xfer);
                    interruptTicketNumber++;
                }
                else
                {
                    xfer = new QM_ControlTransfer(qm_request, (byte)ReqType[request], request, value, index,
                    length, buffer, ticketNumber);
                    transferQueue.Add(xfer);
                    ticketNumber++;
                }
            }
            return stored;
        }

        /// <summary>
        /// Resets the lists to be empty and the service tickets to be equal to the issuing tickets
        /// </summary>
        public void Initialize_CTRequests()
        {
            //Service interface that executes the ticket queue sequentially as the tickets arrive
            //The service tickets catch up to the issued tickets when they become the same.
            //By setting the service tickets to be equal to the issued tickets the queue is initialized
            //for a start of a new communications set with the host MCU.

            lock (ticketLock)
            {
                // Every issued ticket is marked as served; its transfer ends unsent, so its caller
                // returns, and leaves the list, so no old entry is found once the tickets wrap.
                transferQueue.ForEach(x => x.Status = StatusCode.INCOMPLETECT);
                transferQueue.Clear();
                ticketService = ticketNumber;
            }

            lock (interruptTicketLock)
            {
                getInterruptQueue.ForEach(x => x.Status = StatusCode.INCOMPLETECT);
                getInterruptQueue.Clear();
                interruptTicketService = interruptTicketNumber;
            }
        }

        /// <summary>
        /// Executes the control transfer request in the queue handles the ticket service and number
        /// </summary>
        /// <remarks>
        /// Called within a continuous while loop running in a separate thread for each QuadraMAX
        /// in quad.cs
        /// </remarks>
        public async Task ExecuteNext_CTRequest()
        {
            QM_ControlTransfer curr = null;

            lock (QueueLock)
            {
                //check interrupt queue
                if (interruptTicketNumber != interruptTicketService)
                {
                    // Find may return null if a ticket was skipped by Initialize_CTRequests.
                    // Remove then does nothing and no transfer is sent.
                    curr = getInterruptQueue.Find(x => x.Ticket == interruptTicketService);

                    interruptTicketService++;

                    getInterruptQueue.Remove(curr);
                }
                //check if interrupt in transfer queue, else check transfer queue - this gives interrupts the highest priority
                else if (!InterruptExists())
                {
                    if (ticketNumber != ticketService)
                    {
                        curr = transferQueue.Find(x => x.Ticket == ticketService);

                        ticketService++;

                        transferQueue.Remove(curr);
                    }
                }
            }

            //if there is a CT to do, do it
            if (curr != null)
            {
                StatusCode status = StatusCode.FAIL;

                //add to request queue
                lock (LastRequestLock)
                {
                    // A request flagged startTokenAtZero clears the pending messages before taking
                    // a token, so response matching starts again.
                    if (curr.QMRequest.startTokenAtZero)
                    {
                        ResetControlTransferMessageQueues();
                    }
                    // The token is assigned under LastRequestLock so that the receive thread
                    // cannot match a response before the request is registered.
                    curr.QMRequest.uniqueToken = TokenCounter++;
                    requestQueue.Add(curr.QMRequest);
                }

                bool success = _myWinUsbCommunications.DoControlTransfer(_winUsbHandle, curr.Request, curr.RequestType, curr.Value, curr.Index, curr.Length, ref curr.Buffer, ref curr.BytesReturned);
                if (!success)
                {
                    int error = Marshal.GetLastWin32Error();
                }

                Console.WriteLine("SENDING CT: QM#" + QMIndex.ToString()
                    + " Request: " + curr.Request.ToString() + " token: " + curr.QMRequest.uniqueToken.ToString()
                    + " success? " + success.ToString());

                //check if there is a response queued up that matches the request
                if (success)
                {
                    bool received = false;
                    bool timeout = false;
                    // The wait polls every 10 ms for about 500 rounds, roughly 5 seconds, before
                    // the transfer is marked incomplete.
                    int timer = 500;

                    while (!received)
                    {
                        if (timer-- < 0) timeout = true;
                        if (timeout) { curr.Status = StatusCode.INCOMPLETECT; break; }
                        await Task.Delay(10);
                        curr.QMResponse = RequestResponse(curr.Request, curr.QMRequest.portNum, curr.QMRequest.uniqueToken);
                        if (curr.QMResponse.FullResponse())
                        {
                            curr.Status = curr.QMResponse.Status;
                            received = true;
                        }
                    }

                }
                else curr.Status = StatusCode.INCOMPLETECT;
            }
        }

        /// <summary>
        /// Return response from the MCU for the queued up QM_ControlTransfer request.
        /// </summary>
        /// <remarks>
        /// If the queued object is null or status is PENDINGCT wait 5 ms. 
        /// </remarks>
        /// <param name="xfer">QM_ControlTransfer request.</param>
        private async Task GetCTResponse(QM_ControlTransfer xfer)
        {
            // The caller awaits until the executor thread sets a status other than PENDINGCT.
            // There is no timeout here, so it relies on the executor always finishing the
            // transfer.
            while (xfer == null || xfer.Status == StatusCode.PENDINGCT)
            {
                await Task.Delay(5);
            }
        }
        #endregion

        #region Send Status
        private static String BitString(byte wflags)
        {
            string s = "";
            // The string is built from 128 down to 1, so a byte gives its eight bits.
            int place = 128;
            int test = wflags;
            while (Math.Floor((decimal)place) > 0)
            {
                if (test - place >= 0)
                {
                    s = s + "1";
                    test = test - place;
                }
                else s = s + "0";
                place = place / 2;
            }
            return s;
        }

        private void DisplayStatus(QM_ControlTransfer transfer, string text)
        {
            StatusCode status = transfer.Status;
            if (status == StatusCode.INCOMPLETECT)
            {
                text += "Control Transfer failed.\n";
            }
            else
            {
                // Negative status codes mean the device answered but did not finish the request.
                if (status < StatusCode.STATUSOK)
                {
                    text = text + "returned successfully but did not \ncomplete: Status = " + status.ToString();
                }
                else
                {
                    text = text + "completed successfully: Status = " + status.ToString();
                }
                text = text + "\n" + (transfer.QMResponse != null ? transfer.QMResponse.Timestamp.ToString("hh:mm:ss.ms,us") : status.ToString()) + "\n";
            }
            QDView.DisplayResults(text, true, false, false);
        }
        #endregion Display Status

        #region General Commands
        //These commands are handled during ExecuteNext_CTRequest so only one transfer can happen at a time
        public async Task<StatusCode> MaintenanceMode(byte value, byte key)
        {
            StatusCode status = StatusCode.STATUSOK;
            // The high nibble holds the mode and the low nibble holds the key, so value must fit
            // in 4 bits to keep the result within a byte.
            byte _value = (byte)((value << 4) + key);
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.MaintenanceMode, 0, "", 0, false);
                // Mode 0 restarts token numbering for both the host and the unit.
                if (value == 0) req.startTokenAtZero = true;
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.MaintenanceMode, _value, 0, null, ref qmct);

                string debugText = "MaintenanceMode(" + value + ") ";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        status = qmct.Status;
                        // Mode 2 waits an extra second before reporting.
                        if (value == 2)
                        {
                            await Task.Delay(1000);
                        }
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Run Calibration on one port
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="portNum">QM port number: 1 - 4</param>
        /// <param name="type">Calibration type</param>
        public async Task<StatusCode> Calibrate(ushort portNum, ushort type, ushort key, bool useDefault = false, byte[] buffer = null)
        {
            StatusCode status = StatusCode.STATUSOK;
            // portNum must be between 1 and 4. Zero wraps in ushort arithmetic and indexes out of
            // range.
            QMPort p = Ports[portNum - 1];
            ushort _type = (ushort)((type << 4) + key);
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.Calibrate, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                // Setting bit 15 of the index asks for the default calibration on that port.
                ushort index = (useDefault ? (ushort)(portNum + 32768) : portNum);
                bool stored = Store_CTRequest(req, false, Requests.Calibrate, _type, index, buffer, ref qmct);
                
                string debugText = "Calibrate(Port " + portNum.ToString() + ", Type " + type.ToString() + ") ";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            p.Calibration = type; 
                        }
                        else
                        {
                            status = qmct.Status;
                        }
                    }
                    else
                    {
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Read the cal values from the calibration file of the QM unit and send them to the MCU
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="key">Security Key for Calibration</param>
        public async Task SetCalValues(ushort key)
        {
            if (!Ready)
            {
                Find();
            }
            byte[] calValues = CalValues.ReadCalibrationFile(SerialNumber);
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetCalValues, 0, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.SetCalValues, key, 0, calValues, ref qmct);
                
                string debugText = "SetCalValues(Key " + key + ", CalValues " + CalValues.ToString() + ") \n";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Send Additional functions to the MCU using a message handler to be implemented
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="functionIndex">Addtional function index</param>
        /// <param name="functionParameter">Parameter to Send to the function as a ushort</param>
        /// <param name="triggerWatchDataParams">Parameters for Trigger Watch Data request</param>
        public async Task<StatusCode> SendGeneralMessage(ushort functionIndex, ushort functionParameter, byte[] triggerWatchDataParams)
        {
            StatusCode status = StatusCode.FAIL;
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                string requestString = "Msg(" + functionIndex + "," + functionParameter + ")";
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SendGeneralMessage, functionIndex, requestString, 0, false);
                QM_ControlTransfer qmct = null;

                bool stored = Store_CTRequest(req, false, Requests.SendGeneralMessage, functionParameter, functionIndex, triggerWatchDataParams, ref qmct);

                string debugText = "DoSendGeneralMessage(functionIndex: " + functionIndex + ", functionParameter: " +
                    functionParameter + ") \n";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        status = qmct.Status;
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Update Controller Firmware
        /// WARNING!!!!  This action can brick your device so exercise abundant caution!!!
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="portNum">Port number 1-4</param>
        /// <param name="_state">State to command controller</param>
        /// <param name="key">Security Key for CCG1</param>
        /// <param name="firmware">Bytes of firmware</param>

        public async Task UpdateCCG1Firmware(ushort portNum, ushort _state, byte key, byte[] firmware)
        {
            ushort state = (ushort)((_state << 4) + key);
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.UpdatePDControllerFW, portNum, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.UpdatePDControllerFW, state, portNum, firmware, ref qmct);
                string debugText = "UpdatePDControllerFirmware(Port " + portNum + ", State " + state + ") ";
                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Enable the droop/drop mode
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="state">Droop/drop mode state</param>
        public async Task SetDroopDropMode(ushort state)
        {
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetDroopDropMode, 0, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.SetDroopDropMode, state, 0, null, ref qmct);

                if (stored)
                {
                    if(qmct != null)
                    {
                        await GetCTResponse(qmct);
                        string debugText = "SetDroopDropMode(" + state + ") ";
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {
                        
                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        /// <summary>
        /// Run cable test
        /// </summary>
        /// <remarks>
        /// </remarks>
        /// <param name="testNum">Test type</param>
        /// <param name="calibration">Calibration boolean</param>
        public async Task TestCable(ushort testNum, bool calibration = false)
        {
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.TestCable, 0, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.TestCable, testNum, (ushort)            (calibration ? 1 : 0), null, ref qmct);

                string debugText = "TestCable(" + testNum + ") ";

                if (stored)
                {
                    if(qmct != null)
                    { 
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {

                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        public async Task IdentifyUnit()
        {
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.IdentifyUnit, 0, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.IdentifyUnit, 0,0, null, ref qmct);

                string debugText = "IdentifyUnit() ";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                    }
                    else
                    {

                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        public async Task GetInfo(bool displayResults = true)
        {
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                byte[] info = new byte[ReqLength[Requests.GetInfo]];
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.GetInfo, 0, "", 0, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.GetInfo, 0, 0, info, ref qmct);
               
                string debugText = "GetInfo() ";

                if (stored)
                {
                    if (qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            SysInfo = new SystemInfo(qmct.Buffer);
                            if(displayResults) QDView.DisplayResults(SysInfo.ToString() + "\n", true, true, false);
                        }
                    }
                    else
                    {

                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }

        public async Task SetPortConnect(ushort portNum, ushort enabled, byte pdoMask, uint wflag, byte[] watchBytes)
        {
            if (!Ready)
            {
                Find();
            }
            if (Ready)
            {
                // The PDO mask goes in the high byte of the value field, and the enable flag stays
                // in the low byte that the messages test.
                enabled += (ushort)(pdoMask << 8);
                ushort ticket = 0;
                QuadraMAXRequest req = new QuadraMAXRequest(Requests.SetPortConnect, portNum, Requests.SetPortConnect.ToString(), wflag, false);
                QM_ControlTransfer qmct = null;
                bool stored = Store_CTRequest(req, false, Requests.SetPortConnect, enabled, portNum, watchBytes, ref qmct);

                string debugText = "SetPortConnect(" + ((enabled & 0xFF) == 1 ? "Enable" : "Disable") + ", Port " + portNum + ") ";

                if (stored)
                {
                    if(qmct != null)
                    {
                        await GetCTResponse(qmct);
                        DisplayStatus(qmct, debugText);
                        if (qmct.Status >= StatusCode.STATUSOK)
                        {
                            QDView.DisplayResults(((enabled & 0xFF) == 1 ? "Connect" : "Disconnect") + " QM# " + (QMIndex + 1) + " Port " + portNum + "\n", false, true, false);
                        }
                    }
                    else
                    {

                        Console.Out.WriteLine("QM_ControlTransfer is null after storing.");
                    }
                }
            }
        }
        #endregion
    }
}
