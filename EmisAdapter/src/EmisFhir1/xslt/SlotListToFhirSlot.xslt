<?xml version="1.0" encoding="utf-8"?>
<!-- An EMIS SlotList of one appointment session as a FHIR DSTU1 bundle of slots. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="Timezone" select="''"/>
  <xsl:param name="AppointmentSessionId"/>
  <xsl:param name="AppointmentSessionDate"/>
  <xsl:param name="AppointmentSessionDisplay"/>

  <xsl:template match="/">
    <xsl:text>{"resourceType":"Bundle","title":"EMIS slots","entry":[</xsl:text>
    <xsl:for-each select="//*[local-name() = 'Slot']">
      <xsl:variable name="id" select="*[local-name() = 'DBID']"/>
      <xsl:variable name="status" select="*[local-name() = 'Status']"/>
      <xsl:variable name="type" select="*[local-name() = 'Type']"/>
      <xsl:if test="position() &gt; 1">,</xsl:if>
      <xsl:text>{"id":"Slot/</xsl:text><xsl:value-of select="$id"/>
      <xsl:text>","content":{"resourceType":"Slot","id":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$id"/></xsl:call-template>
      <xsl:text>,"identifier":[{"system":"http://www.e-mis.com/emisopen/MedicalRecord/Slot/Id","value":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$id"/></xsl:call-template>
      <xsl:text>}],"type":{"coding":[{"system":"http://www.e-mis.com/emisopen/MedicalRecord/Slot/Type","code":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$type/*[local-name() = 'TypeID']"/></xsl:call-template>
      <xsl:text>,"display":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$type/*[local-name() = 'Description']"/></xsl:call-template>
      <xsl:text>}],"text":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$type/*[local-name() = 'Description']"/></xsl:call-template>
      <xsl:text>},"schedule":{"reference":"Schedule/</xsl:text><xsl:value-of select="$AppointmentSessionId"/>
      <xsl:text>","display":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="text" select="$AppointmentSessionDisplay"/></xsl:call-template>
      <xsl:text>},"freeBusyType":"</xsl:text>
      <xsl:choose>
        <xsl:when test="$status = 'Slot Available'">FREE</xsl:when>
        <xsl:when test="$status = 'Booked' or $status = 'Arrived' or $status = 'Send In' or $status = 'Quiet Send In' or $status = 'DNA' or $status = 'Walked Out' or $status = 'Left' or $status = 'Visited'">BUSY</xsl:when>
        <xsl:otherwise>BUSY-UNAVAILABLE</xsl:otherwise>
      </xsl:choose>
      <xsl:text>","start":</xsl:text>
      <xsl:call-template name="instant">
        <xsl:with-param name="date" select="$AppointmentSessionDate"/>
        <xsl:with-param name="time" select="*[local-name() = 'StartTime']"/>
      </xsl:call-template>
      <xsl:text>,"end":</xsl:text>
      <xsl:call-template name="instant">
        <xsl:with-param name="date" select="$AppointmentSessionDate"/>
        <xsl:with-param name="time" select="*[local-name() = 'StartTime']"/>
        <xsl:with-param name="add" select="number(concat('0', *[local-name() = 'SlotLength']))"/>
      </xsl:call-template>
      <xsl:text>}}</xsl:text>
    </xsl:for-each>
    <xsl:text>]}</xsl:text>
  </xsl:template>

  <!-- A JSON string: quotes and backslashes escaped, line breaks and tabs as spaces. -->
  <xsl:template name="str">
    <xsl:param name="text"/>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="replace">
      <xsl:with-param name="text">
        <xsl:call-template name="replace">
          <xsl:with-param name="text" select="translate($text, '&#10;&#13;&#9;', '   ')"/>
          <xsl:with-param name="from" select="'\'"/>
          <xsl:with-param name="to" select="'\\'"/>
        </xsl:call-template>
      </xsl:with-param>
      <xsl:with-param name="from" select="'&quot;'"/>
      <xsl:with-param name="to" select="'\&quot;'"/>
    </xsl:call-template>
    <xsl:text>"</xsl:text>
  </xsl:template>

  <xsl:template name="replace">
    <xsl:param name="text"/>
    <xsl:param name="from"/>
    <xsl:param name="to"/>
    <xsl:choose>
      <xsl:when test="contains($text, $from)">
        <xsl:value-of select="concat(substring-before($text, $from), $to)" disable-output-escaping="yes"/>
        <xsl:call-template name="replace">
          <xsl:with-param name="text" select="substring-after($text, $from)"/>
          <xsl:with-param name="from" select="$from"/>
          <xsl:with-param name="to" select="$to"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text" disable-output-escaping="yes"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- A dd/MM/yyyy date and an HH:mm time, plus minutes, as a FHIR instant in the given time zone. -->
  <xsl:template name="instant">
    <xsl:param name="date"/>
    <xsl:param name="time"/>
    <xsl:param name="add" select="0"/>
    <xsl:variable name="minutes" select="substring($time, 1, 2) * 60 + substring($time, 4, 2) + $add"/>
    <xsl:value-of select="concat('&quot;', substring($date, 7, 4), '-', substring($date, 4, 2), '-', substring($date, 1, 2), 'T',
      format-number(floor($minutes div 60) mod 24, '00'), ':', format-number($minutes mod 60, '00'), ':00', $Timezone, '&quot;')"/>
  </xsl:template>
</xsl:stylesheet>
